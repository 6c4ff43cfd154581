/*
 * Holds one card's debt, limit, rate and statement figures, and derives the available credit and
 * the usage from them.
 */
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

public record CardSummary(CreditCard Card, string? ContaNome, decimal Divida, decimal Limite, decimal TaxaAnual, DateOnly DataFecho, decimal SaldoExtrato)
{
    /// <summary>
    /// Goes negative when the debt exceeds the limit: a limit of 1200 with a debt of 1500 gives
    /// −300.
    /// </summary>
    public decimal Disponivel => Limite - Divida;

    /// <summary>Percentagem de utilização do limite (0–100+).</summary>
    public double Utilizacao => Limite > 0 ? (double)(Divida / Limite) * 100 : 0;
}
