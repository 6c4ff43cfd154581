namespace FinancasPessoais.Core.Services;

/// <summary>Uma linha do relatório "Detalhe dos movimentos".</summary>
/// <param name="Data">Data do movimento.</param>
/// <param name="Conta">Designação da conta.</param>
/// <param name="Descricao">Descrição do movimento.</param>
/// <param name="Categoria">Categoria do movimento.</param>
/// <param name="Tipo">Tipo do movimento.</param>
/// <param name="Valor">Valor do movimento.</param>
public record MovementDetailLine(
    DateOnly   Data,
    string     Conta,
    string     Descricao,
    string     Categoria,
    string     Tipo,
    decimal    Valor);
