/*
 * Wraps a CreditSummary to show its next instalment: account name, due date, amount and whether it
 * is overdue.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

public class CreditPrestacaoItem
{
    public CreditSummary Credito { get; }
    public string ContaNome => Credito.ContaNome;
    public DateOnly Data => Credito.ProximaPrestacao;
    public decimal Total => Credito.Prestacao;
    /// <summary>
    /// Overdue only when the due date is strictly before today; an instalment due today is not
    /// overdue.
    /// </summary>
    public bool EstaAtrasada => Credito.ProximaPrestacao < DateOnly.FromDateTime(DateTime.Today);

    public CreditPrestacaoItem(CreditSummary credito) => Credito = credito;
}
