using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

/// <summary>Decomposição de uma prestação em capital, juro, selo e comissão.</summary>
public record CreditPaymentResult(decimal Prestacao, decimal Capital, decimal Juro, decimal Selo, decimal Comissao)
{
    public decimal Total => Prestacao + Selo + Comissao;
}

/// <summary>Execução de uma prestação registada como movimento.</summary>
public record CreditPaymentRow(
    int Numero,
    int MovementId,
    DateOnly Data,
    decimal Prestacao,
    decimal Juro,
    decimal Capital,
    decimal Selo,
    decimal Comissao,
    decimal SaldoApos)
{
    public decimal Total => Prestacao + Selo + Comissao;
}

/// <summary>Linhas de totais.</summary>
public record CreditTotaisRow(string Rotulo, decimal Prestacao, decimal Capital, decimal Juro, decimal Selo, decimal Comissao)
{
    public string Vazio => string.Empty;
}

/// <summary>Vista geral de um crédito.</summary>
public record CreditSummary(
    CreditFacility Facility,
    string ContaNome,
    decimal CapitalEmDivida,
    decimal Prestacao,
    DateOnly ProximaPrestacao,
    DateOnly DataQuitacao,
    decimal TotalAPagar,
    decimal TotalJuros,
    IReadOnlyList<AmortizationRow> Quadro,
    IReadOnlyList<CreditPaymentRow> Pagas,
    IReadOnlyList<CreditTotaisRow> Totais);
