using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Agenda do ecrã Início: tudo a que o utilizador tem de tratar nos próximos
/// dias (contas recorrentes a prever e prestações de crédito a pagar), num só
/// sítio, com a ação à frente — a alternativa aos separadores de "gestão".
/// </summary>
public partial class AgendaViewModel : ObservableObject
{
    private readonly IRecurringOccurrenceService _service;
    private readonly ICreditService _credit;
    private readonly ICreditPaymentService _payment;
    private readonly ICreditFacilityRepository _facilityRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly IRecurringMovementRepository _recurringRepo;
    private readonly ISubcategoryRepository _subcategoryRepo;

    /// <summary>"Tratar já" das prestações fica-se pelos 30 dias da
    /// agenda — mais tarde aparecem na secção de dívidas. Uma prestação a 2
    /// meses de distância não é o que o ecrã Início pede para ser tratado.</summary>
    public const int DiasParaFrente = 30;

    /// <summary>Recorrências listadas até esta data (uma por vínculo).</summary>
    public const int DiasGeracao = 60;

    public ObservableCollection<RecurringOccurrence> Ocorrencias { get; } = new();
    public ObservableCollection<CreditPrestacaoItem> PrestacoesCredito { get; } = new();

    /// <summary>Delegado de edição, injetado pela vista.</summary>
    public Func<RecurringEditorViewModel, Task<RecurringMovement?>>? OpenEditorAsync { get; set; }

    public Func<string, Task<bool>>? AskConfirmationAsync { get; set; }

    public Func<string, Task>? ShowAlertAsync { get; set; }

    public Func<CreditSummary, IReadOnlyList<Account>, Task<PaymentChoice?>>? PickPaymentAsync { get; set; }

    public Func<string, DateOnly, Task<DateOnly?>>? PickCreditDateAsync { get; set; }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private DateTime? _ultimaAtualizacao;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private bool _hasCreditos;
    [ObservableProperty] private bool _vazio;

    public AgendaViewModel(
        IRecurringOccurrenceService service,
        ICreditService credit,
        ICreditPaymentService payment,
        ICreditFacilityRepository facilityRepo,
        IAccountRepository accountRepo,
        IRecurringMovementRepository recurringRepo,
        ISubcategoryRepository subcategoryRepo)
    {
        _service = service;
        _credit = credit;
        _payment = payment;
        _facilityRepo = facilityRepo;
        _accountRepo = accountRepo;
        _recurringRepo = recurringRepo;
        _subcategoryRepo = subcategoryRepo;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var hoje = DateOnly.FromDateTime(DateTime.Today);

            // Barreira de geração alinhada com a lista: as próximas recorrências
            // "fora do horizonte gerado" nunca se confundem com uma lacuna real.
            var ocorrencias = await _service.GetNextOpenPerMovementAsync(hoje.AddDays(DiasGeracao));
            Ocorrencias.Clear();
            foreach (var oc in ocorrencias) Ocorrencias.Add(oc);

            var ateCredito = hoje.AddDays(DiasParaFrente);
            var creditos = await _credit.GetCreditsAsync();
            PrestacoesCredito.Clear();
            foreach (var c in creditos)
            {
                // Prestações em atraso (anteriores a hoje) vêm também: "ficar por
                // pagar" é exatamente o caso a precisar de atenção.
                if (c.Facility.PrazoMeses <= 0) continue;   // curto prazo abate-se por vencimento
                if (c.ProximaPrestacao > ateCredito) continue;
                PrestacoesCredito.Add(new CreditPrestacaoItem(c));
            }

            UltimaAtualizacao = DateTime.Now;
            HasData = Ocorrencias.Count > 0;
            HasCreditos = PrestacoesCredito.Count > 0;
            Vazio = !HasData && !HasCreditos;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync(RecurringOccurrence? occurrence)
    {
        if (occurrence is null || !occurrence.EstaAberta) return;
        await _service.ConfirmAsync(occurrence.Id);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task NewRecurringAsync()
    {
        if (OpenEditorAsync is null) return;
        // Contas crediárias têm movimento próprio e ficariam penduradas
        // se tivessem vínculos de saldo.
        var accounts = (await _accountRepo.GetAllAsync())
            .Where(a => a.Ativa && a.Tipo != TipoConta.Credito)
            .ToList();
        if (accounts.Count == 0)
        {
            if (ShowAlertAsync is not null)
                await ShowAlertAsync("Crie uma conta ativa antes de definir movimentos recorrentes.");
            return;
        }

        var editorVm = new RecurringEditorViewModel(accounts, _subcategoryRepo);
        var result = await OpenEditorAsync(editorVm);
        if (result is null) return;

        await _recurringRepo.AddAsync(result);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task EditAsync(RecurringOccurrence? occurrence)
    {
        if (occurrence is null || OpenEditorAsync is null) return;

        var existing = await _recurringRepo.GetByIdAsync(occurrence.RecurringMovementId);
        if (existing is null) return;

        // Crediárias passam pelo ecrã de crédito.
        var accounts = (await _accountRepo.GetAllAsync())
            .Where(a => a.Tipo != TipoConta.Credito)
            .ToList();

        var editorVm = new RecurringEditorViewModel(accounts, _subcategoryRepo, existing, occurrence);
        var result = await OpenEditorAsync(editorVm);
        if (result is null) return;

        await _recurringRepo.UpdateAsync(result);

        // Reprogramar a data da ocorrência em causa, no mesmo gesto.
        if (editorVm.ProximaOcorrenciaId is { } occId
            && editorVm.ProximaOcorrenciaNova is { } novaData
            && novaData != occurrence.DataPrevista)
        {
            var r = await _service.PostponeAsync(occId, novaData);
            if (r == PostponeResult.DataOcupada && ShowAlertAsync is not null)
                await ShowAlertAsync($"Já existe uma ocorrência desta recorrência em {novaData:dd/MM/yyyy}. A data não foi alterada.");
        }

        await LoadAsync();
    }

    [RelayCommand]
    private async Task SkipAsync(RecurringOccurrence? occurrence)
    {
        if (occurrence is null || !occurrence.EstaAberta) return;

        // Saltar pede confirmação — clicar por engano não pode perder uma ocorrência.
        if (AskConfirmationAsync is not null)
        {
            var descricao = occurrence.RecurringMovement?.Descricao ?? "esta ocorrência";
            var quer = await AskConfirmationAsync(
                $"Saltar a ocorrência \"{descricao}\" de {occurrence.DataPrevista:dd/MM/yyyy}?");
            if (!quer) return;
        }

        await _service.SkipAsync(occurrence.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Paga a prestação a vencer: escolhe a conta e a data, regista o
    /// pagamento e mostra a decomposição do total.
    /// </summary>
    [RelayCommand]
    private async Task RegisterCreditAsync(CreditPrestacaoItem? item)
    {
        if (item is null || PickPaymentAsync is null) return;

        var accounts = (await _accountRepo.GetAllAsync())
            .Where(a => !a.Tipo.EhPassivo())
            .Where(a => a.Tipo != TipoConta.Credito)
            .Where(a => a.Ativa)
            .ToList();
        if (accounts.Count == 0)
        {
            if (ShowAlertAsync is not null)
                await ShowAlertAsync("Não há nenhuma conta para pagar a prestação. Crie/ative uma conta primeiro.");
            return;
        }

        var choice = await PickPaymentAsync(item.Credito, accounts);
        if (choice is null) return;

        try
        {
            var r = await _payment.RegisterPaymentAsync(item.Credito.Facility.Id, choice.BankAccountId, choice.Data);

            // O total não vale sozinho: sem a decomposição, o utilizador vê um
            // número a mudar entre dois pagamentos da mesma prestação e nunca
            // percebe que isso é o comportamento esperado.
            if (ShowAlertAsync is not null)
                await ShowAlertAsync(
                    $"Prestação registada — total {r.Total:N2} €.\n" +
                    $"Capital: {r.Capital:N2} €\nJuro: {r.Juro:N2} €\n" +
                    $"Imposto de selo: {r.Selo:N2} €\nComissão: {r.Comissao:N2} €");
        }
        catch (Exception ex)
        {
            // Os impedimentos do serviço chegam como exceção — sem isto
            // a ação era silenciosa.
            if (ShowAlertAsync is not null)
                await ShowAlertAsync(ex.Message);
        }

        await LoadAsync();
    }

    /// <summary>Adia a prestação a vencer para a data escolhida.</summary>
    [RelayCommand]
    private async Task PostponeCreditAsync(CreditPrestacaoItem? item)
    {
        if (item is null || PickCreditDateAsync is null) return;

        var nova = await PickCreditDateAsync("Prestação — " + item.ContaNome, item.Data);
        if (nova is null) return;

        await _facilityRepo.SetNextPaymentDateAsync(item.Credito.Facility.Id, nova.Value);
        await LoadAsync();
    }
}
