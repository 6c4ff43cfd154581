/*
 * Loads credit summaries from the credit service into a bindable list, plus a single row of grand
 * totals. It also exposes the selected credit's amortization table, paid instalments and totals as
 * derived properties. Changing the selection raises change notifications for those properties and
 * re-checks which of the delete, register-payment and revert commands can run. Each command asks
 * the view through the assignable confirm, alert or pick delegates, calls a repository or the
 * payment service, and then rebuilds everything through LoadAsync. When a delegate is left null,
 * confirmations are skipped and messages are not shown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Returned by the payment picker: the paying account's id and the date passed on to the payment
/// service.
/// </summary>
public record PaymentChoice(int BankAccountId, DateOnly Data);

public record CreditosResumoRow(decimal Divida, decimal Prestacao, decimal TotalJuros)
{
    /// <summary>
    /// Constant label and blank cell let the single totals row bind like a normal table row
    /// alongside per-credit columns.
    /// </summary>
    public string Rotulo => "Totais";
    public string Vazio => string.Empty;
}

public partial class CreditsViewModel : ObservableObject
{
    private readonly ICreditService _credit;
    private readonly ICreditFacilityRepository _facilityRepo;
    private readonly ICreditPaymentService _paymentService;
    private readonly IAccountRepository _accountRepo;
    private readonly IMovementRepository _movementRepo;

    public CreditsViewModel(
        ICreditService credit,
        ICreditFacilityRepository facilityRepo,
        ICreditPaymentService paymentService,
        IAccountRepository accountRepo,
        IMovementRepository movementRepo)
    {
        _credit = credit;
        _facilityRepo = facilityRepo;
        _paymentService = paymentService;
        _accountRepo = accountRepo;
        _movementRepo = movementRepo;
    }

    /// <summary>
    /// Every derived detail property and all three command enablements hang off this field, so
    /// without these notifications the lists and buttons would keep reflecting the previously
    /// selected credit.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(RegisterPaymentCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertLastCommand))]
    [NotifyPropertyChangedFor(nameof(QuadroSelecionado))]
    [NotifyPropertyChangedFor(nameof(PagasSelecionadas))]
    [NotifyPropertyChangedFor(nameof(TotaisSelecionados))]
    [NotifyPropertyChangedFor(nameof(TemSelecao))]
    [NotifyPropertyChangedFor(nameof(TemPagas))]
    [NotifyPropertyChangedFor(nameof(MostrarTotaisCreditos))]
    private CreditSummary? _selected;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarTotaisCreditos))]
    private bool _hasData;

    /// <summary>
    /// Grand totals show only when nothing is selected and at least one credit was loaded.
    /// </summary>
    public bool MostrarTotaisCreditos => Selected == null && HasData;

    public IReadOnlyList<AmortizationRow> QuadroSelecionado => Selected?.Quadro ?? Array.Empty<AmortizationRow>();
    public IReadOnlyList<CreditPaymentRow> PagasSelecionadas => Selected?.Pagas ?? Array.Empty<CreditPaymentRow>();
    public IReadOnlyList<CreditTotaisRow> TotaisSelecionados => Selected?.Totais ?? Array.Empty<CreditTotaisRow>();
    public bool TemSelecao => Selected != null;
    public bool TemPagas => Selected?.Pagas is { Count: > 0 };

    public ObservableCollection<CreditSummary> Creditos { get; } = new();
    public ObservableCollection<CreditosResumoRow> CreditosTotais { get; } = new();

    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    public Func<string, Task>? AlertAsync { get; set; }
    public Func<CreditSummary, IReadOnlyList<Account>, Task<PaymentChoice?>>? PickPaymentAsync { get; set; }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // IsBusy is cleared in finally, so a failing service call does not leave the view stuck
        // busy.
        IsBusy = true;
        try
        {
            Creditos.Clear();
            var items = await _credit.GetCreditsAsync();
            foreach (var i in items) Creditos.Add(i);
            HasData = Creditos.Count > 0;

            CreditosTotais.Clear();
            // With no credits the totals collection stays empty instead of holding a row of zeros.
            if (Creditos.Count > 0)
            {
                CreditosTotais.Add(new CreditosResumoRow(
                    Creditos.Sum(c => c.CapitalEmDivida),
                    Creditos.Sum(c => c.Prestacao),
                    Creditos.Sum(c => c.TotalJuros)));
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(TemSelecao))]
    private async Task RegisterPaymentAsync()
    {
        if (Selected == null || PickPaymentAsync == null) return;

        // Only active accounts that are neither liability types nor credit accounts qualify as
        // payers.
        var contas = (await _accountRepo.GetAllAsync())
            .Where(a => !a.Tipo.EhPassivo() && a.Tipo != TipoConta.Credito && a.Ativa)
            .ToList();
        if (contas.Count == 0)
        {
            if (AlertAsync != null) await AlertAsync("Não há nenhuma conta para pagar a prestação. Crie/ative uma conta primeiro.");
            return;
        }
        // A null choice means the user cancelled the picker, so nothing is registered or reloaded.
        var choice = await PickPaymentAsync(Selected, contas);
        if (choice == null) return;

        try
        {
            var r = await _paymentService.RegisterPaymentAsync(Selected.Facility.Id, choice.BankAccountId, choice.Data);
            if (AlertAsync != null)
                await AlertAsync(
                    $"Prestação registada — total {r.Total:N2} €.\n" +
                    $"Capital: {r.Capital:N2} €\nJuro: {r.Juro:N2} €\n" +
                    $"Imposto de selo: {r.Selo:N2} €\nComissão: {r.Comissao:N2} €");
        }
        catch (Exception ex)
        {
            // Service failures surface as the exception message, and the reload below runs either
            // way.
            if (AlertAsync != null) await AlertAsync(ex.Message);
        }
        // Reloading replaces the summaries, which refreshes debt, schedule and paid lists after
        // the payment.
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(TemPagas))]
    private async Task RevertLastAsync()
    {
        if (Selected == null || Selected.Pagas.Count == 0) return;
        // Index zero is treated as the latest payment, so this relies on Pagas being ordered
        // newest first.
        var ultima = Selected.Pagas[0];
        if (ConfirmAsync != null)
        {
            var ok = await ConfirmAsync(
                $"Reverter a última prestação de {ultima.Data:dd/MM/yyyy} ({ultima.Prestacao:N2} €)?\n" +
                "O movimento na conta pagadora é removido e a dívida/prestações repostas.");
            if (!ok) return;
        }
        // Reverting only deletes the payment's movement; the reload then shows whatever state the
        // credit service now reports.
        await _movementRepo.DeleteAsync(ultima.MovementId);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(TemSelecao))]
    private async Task DeleteAsync()
    {
        if (Selected == null) return;
        if (ConfirmAsync != null)
        {
            var ok = await ConfirmAsync($"Remover o crédito de \"{Selected.ContaNome}\"? A conta mantém-se.");
            if (!ok) return;
        }
        // Only the facility record is deleted by id; as the prompt says, the linked account is
        // kept.
        await _facilityRepo.DeleteAsync(Selected.Facility.Id);
        await LoadAsync();
    }
}
