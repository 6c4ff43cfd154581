/*
 * Builds the state for paying one credit card. The constructor derives a clamped statement
 * balance, a minimum payment and a pt-PT summary line from a CardSummary, then preselects the
 * first account and a suggested amount. The quick-fill commands only overwrite Valor, which
 * refreshes IsValid, and ToChoice packs the user's edits into a CardPaymentChoice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;
using System.Globalization;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>Resultado de escolha do pagamento de cartão.</summary>
public record CardPaymentChoice(int BankAccountId, decimal Valor, DateOnly Data, string Descricao);

public partial class CardPaymentViewModel : ObservableObject
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    public string CartaoNome { get; }
    public decimal Divida { get; }
    public decimal SaldoExtrato { get; }
    public decimal Minimo { get; }
    public string Resumo { get; }
    public ObservableCollection<Account> Contas { get; }
    public IReadOnlyList<string> Designacoes { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private Account? _conta;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _valor;

    public bool IsValid => Conta != null && Valor > 0;

    [ObservableProperty]
    private string _descricao = string.Empty;

    [ObservableProperty]
    private DateTimeOffset _data = DateTimeOffset.Now;

    public CardPaymentViewModel(CardSummary cartao, IReadOnlyList<Account> contas, IReadOnlyList<string> designacoes)
    {
        CartaoNome = cartao.ContaNome;
        Designacoes = designacoes;
        Descricao = $"Pagamento — {cartao.ContaNome}";
        Divida = cartao.Divida;
        // A negative statement balance is clamped to zero, so the minimum and the suggested
        // amounts are never negative.
        SaldoExtrato = cartao.SaldoExtrato > 0 ? cartao.SaldoExtrato : 0m;

        // The minimum is the larger of the percentage and the fixed floor, capped at the statement
        // balance and zero when nothing is due; e.g. statement 200 at 5% gives 10, fixed 25 wins,
        // and a statement of 20 caps it at 20.
        var minCalc = Math.Round(SaldoExtrato * cartao.Card.MinPagamentoPercent / 100m, 2);
        Minimo = Math.Max(minCalc, cartao.Card.MinPagamentoFixo);
        if (SaldoExtrato > 0 && Minimo > SaldoExtrato)
            Minimo = SaldoExtrato;
        if (SaldoExtrato <= 0)
            Minimo = 0;

        Resumo = $"Extrato ({cartao.DataFecho.ToString("dd/MM", Pt)}): " +
                 $"{SaldoExtrato.ToString("N2", Pt)} €  ·  " +
                 $"Dívida atual: {Divida.ToString("N2", Pt)} €  ·  " +
                 $"Mínimo: {Minimo.ToString("N2", Pt)} €";

        Contas = new ObservableCollection<Account>(contas);
        Conta = Contas.FirstOrDefault();

        // Suggests the statement balance, falling back to the whole debt when no statement is due.
        Valor = SaldoExtrato > 0 ? SaldoExtrato : Divida;
    }

    [RelayCommand] private void UsarExtrato() => Valor = SaldoExtrato;
    [RelayCommand] private void UsarMinimo() => Valor = Minimo;
    [RelayCommand] private void UsarTotal() => Valor = Divida > 0 ? Divida : 0m;

    /// <summary>
    /// Call only when IsValid holds, since Conta is dereferenced without a check; only the local
    /// calendar day of Data is kept.
    /// </summary>
    public CardPaymentChoice ToChoice() =>
        new(Conta!.Id, Valor, DateOnly.FromDateTime(Data.LocalDateTime), Descricao.Trim());
}
