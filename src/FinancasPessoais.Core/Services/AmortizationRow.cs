using System;
using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Services;

/// <summary>
/// Uma linha do plano de amortização.
/// </summary>
public record AmortizationRow(int Numero, DateOnly Data, decimal Prestacao, decimal Juro,
                              decimal Capital, decimal Selo, decimal Comissao, decimal SaldoApos)
{
    /// <summary>Total desembolsado neste mês (prestação + selo + comissão).</summary>
    public decimal Total => Prestacao + Selo + Comissao;
}
