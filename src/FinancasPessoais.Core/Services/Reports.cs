/*
 * Immutable report records: income and expense rows with derived totals, account statements whose
 * lines carry a running balance, and per-category monthly values.
 */
using ClosedXML.Excel;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

public record IncomeExpenseReport(
    DateOnly De,
    DateOnly Ate,
    IReadOnlyList<IncomeExpenseRow> Linhas)
{
    /// <summary>
    /// Summed afresh from Linhas on each access, so an empty list gives 0.
    /// </summary>
    public decimal TotalReceitas => Linhas.Sum(l => l.Receitas);
    public decimal TotalDespesas => Linhas.Sum(l => l.Despesas);
    /// <summary>
    /// For example, receitas of 1000 and despesas of 300 give 700; the result is negative when
    /// expenses exceed income.
    /// </summary>
    public decimal TotalLiquido => TotalReceitas - TotalDespesas;
}

public record StatementLine(
    DateOnly Data,
    string Descricao,
    string Tipo,
    decimal Valor,
    decimal SaldoAcumulado);

public record AccountStatementReport(
    Account Conta,
    DateOnly De,
    DateOnly Ate,
    decimal SaldoInicial,
    IReadOnlyList<StatementLine> Linhas,
    decimal SaldoFinal);

public record CategoryMonthlyRow(
    string Categoria,
    IReadOnlyList<decimal> ValoresPorMes,
    decimal Total);

public record CategoryMonthlyReport(
    TipoMovimento Tipo,
    IReadOnlyList<DateOnly> Meses,
    IReadOnlyList<CategoryMonthlyRow> Linhas);
