namespace FinancasPessoais.Core.Services;

/// <summary>Antevisão da importação CSV usada pelo assistente.</summary>
public record ImportPreview(int Linhas, bool TemColunaConta);
