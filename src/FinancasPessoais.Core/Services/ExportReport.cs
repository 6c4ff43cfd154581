namespace FinancasPessoais.Core.Services;

/// <summary>Resumo da exportação para CSV.</summary>
public record ExportReport(int Exported, int MovimentosComMultiplosSplits);
