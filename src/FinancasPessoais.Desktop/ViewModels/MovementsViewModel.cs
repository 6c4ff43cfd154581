/*
 * Drives a movements list screen. It fills account and subcategory filter lists, restores earlier
 * selections, then queries movements with the current filters. When a single account is filtered,
 * it also attaches a running balance to each row. Changing a filter property starts a reload,
 * except while LoadAsync is rebuilding the lists, and a version counter drops results from
 * outdated reloads. Commands open editors through delegates the view must assign, save through the
 * repositories, record the description for autocomplete and then call LoadAsync again, so the
 * lists and HasAccounts stay current.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

public partial class MovementsViewModel : ObservableObject
{
    private readonly IMovementRepository _movementRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly ISubcategoryRepository _subcategoryRepo;
    private readonly IAttachmentService _attachments;
    private readonly IDesignacaoRepository _designacaoRepo;
    private readonly ITransferRepository _transferRepo;

    /// <summary>
    /// Cleared and refilled in place by ReloadMovementsAsync, so bindings keep the same collection
    /// instance.
    /// </summary>
    public ObservableCollection<Movement> Movements { get; } = new();
    /// <summary>
    /// LoadAsync always puts ContaOption.Todas first, followed by every account, active or not.
    /// </summary>
    public ObservableCollection<ContaOption> ContasFiltro { get; } = new();
    public ObservableCollection<SubcategoriaFilterOption> SubcategoriasFiltro { get; } = new();
    public IReadOnlyList<TipoOption> TiposFiltro { get; } = TipoOption.All;
    /// <summary>
    /// LoadAsync falls back to index 0 when no entry matches the current month.
    /// </summary>
    public IReadOnlyList<MesOption> MesesFiltro { get; } = MesOption.Recent(24);

    /// <summary>
    /// Edit and Delete depend on HasSelection, so their availability is re-evaluated whenever the
    /// selection changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditCommand)), NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private Movement? _selected;

    /// <summary>
    /// True when at least one account is active; New is enabled only through this value.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NewCommand))]
    private bool _hasAccounts;

    [ObservableProperty]
    private bool _isBusy;

    // Filtros
    [ObservableProperty]
    private MesOption? _selectedMes;

    /// <summary>
    /// IsCartaoSelecionado is derived from the selected account, so it is re-notified with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCartaoSelecionado))]
    private ContaOption? _selectedConta;

    [ObservableProperty]
    private TipoOption? _selectedTipo;

    [ObservableProperty]
    private SubcategoriaFilterOption? _selectedSubcategoria;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Starts true so filter setters called before the first LoadAsync do not query. LoadAsync sets
    /// it true while rebuilding the lists and false afterwards.
    /// </summary>
    private bool _suspendFilterReload = true;

    /// <summary>
    /// Pede à view para abrir o form de movimento. A View está associada ao
    /// `MovementEditorViewModel` passado e devolve o <see cref="Movement"/> +
    /// splits preenchidos, ou <c>null</c> se cancelado.
    /// </summary>
    public Func<MovementEditorViewModel, Task<(Movement Movement, IReadOnlyList<MovementSplitInput> Splits)?>>? OpenEditorAsync { get; set; }

    /// <summary>
    /// EditTransferAsync treats a null reply, or one without TransferId, as a cancel.
    /// </summary>
    public Func<TransferEditorViewModel, Task<TransferRequest?>>? OpenTransferEditorAsync { get; set; }

    /// <summary>
    /// Returns the new date, value, description and splits for a card purchase, or null when
    /// cancelled.
    /// </summary>
    public Func<Movement, Task<PurchaseInput?>>? OpenPurchaseEditorAsync { get; set; }

    /// <summary>
    /// The reply may carry a subcategory, which EditCashbackAsync turns into a single split.
    /// </summary>
    public Func<Movement, Task<CardCashbackChoice?>>? OpenCashbackEditorAsync { get; set; }

    /// <summary>
    /// When this is not assigned, DeleteAsync deletes without asking.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Pede à view para mostrar uma mensagem informativa (ex: "não há contas").</summary>
    public Func<string, Task>? AlertAsync { get; set; }

    public MovementsViewModel(
        IMovementRepository movementRepo,
        IAccountRepository accountRepo,
        ISubcategoryRepository subcategoryRepo,
        IAttachmentService attachments,
        IDesignacaoRepository designacaoRepo,
        ITransferRepository transferRepo)
    {
        _movementRepo = movementRepo;
        _accountRepo = accountRepo;
        _subcategoryRepo = subcategoryRepo;
        _attachments = attachments;
        _designacaoRepo = designacaoRepo;
        _transferRepo = transferRepo;
    }

    /// <summary>
    /// Restores each selection by Id. Month and type get defaults only when still unset, so a
    /// user's choice survives the reload after an edit.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var accounts = await _accountRepo.GetAllAsync();
            HasAccounts = accounts.Any(a => a.Ativa);

            _suspendFilterReload = true;
            try
            {
                // ----- Conta -----
                var rememberContaId = SelectedConta?.Id;
                ContasFiltro.Clear();
                ContasFiltro.Add(ContaOption.Todas);
                foreach (var a in accounts)
                    ContasFiltro.Add(ContaOption.From(a));
                // If the remembered account no longer exists, for example because it was deleted,
                // the selection falls back to Todas.
                SelectedConta = ContasFiltro.FirstOrDefault(c => c.Id == rememberContaId)
                    ?? ContaOption.Todas;

                // ----- Subcategoria -----
                var rememberSubId = SelectedSubcategoria?.Id;
                SubcategoriasFiltro.Clear();
                SubcategoriasFiltro.Add(SubcategoriaFilterOption.Todas);
                foreach (var sub in await _subcategoryRepo.GetAllOptionsAsync())
                    SubcategoriasFiltro.Add(SubcategoriaFilterOption.From(sub));
                SelectedSubcategoria = SubcategoriasFiltro.FirstOrDefault(s => s.Id == rememberSubId)
                    ?? SubcategoriaFilterOption.Todas;

                // ----- Mês -----
                if (SelectedMes is null)
                {
                    // Looks for the entry whose Desde lies in the current year and month. Entries
                    // without Desde are skipped.
                    var today = DateTime.Today;
                    SelectedMes = MesesFiltro.FirstOrDefault(m =>
                        m.Desde.HasValue && m.Desde.Value.Year == today.Year && m.Desde.Value.Month == today.Month)
                        ?? MesesFiltro[0]; // Tudo
                }

                // ----- Tipo -----
                if (SelectedTipo is null)
                    SelectedTipo = TipoOption.Todos;
            }
            finally
            {
                // Resetting the flag in finally keeps a failed load from leaving reloads suspended
                // for good.
                _suspendFilterReload = false;
            }

            // This single explicit reload replaces the reloads the setters above skipped.
            await ReloadMovementsAsync();
        }
        finally
        {
            // Reset in finally so the busy state clears even if a repository call throws.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Whitespace-only search text becomes null, so no text filter is applied. Unselected filters
    /// also map to null criteria.
    /// </summary>
    public MovementFilter BuildFilter() => new(
        DesdeData: SelectedMes?.Desde,
        AteData: SelectedMes?.Ate,
        AccountId: SelectedConta?.Id,
        Tipo: SelectedTipo?.Tipo,
        Pesquisa: string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
        SubcategoryId: SelectedSubcategoria?.Id);

    /// <summary>
    /// Incremented at the start of each reload, so only the most recent call writes to Movements.
    /// </summary>
    private int _reloadVersion;

    private async Task ReloadMovementsAsync()
    {
        // Example: reload A takes version 3 and a filter change starts reload B with 4. When A
        // finishes, 3 differs from 4, so A discards its list and B fills the collection.
        var versao = ++_reloadVersion;
        var list = await _movementRepo.GetAsync(BuildFilter());
        // Balances cover the account's whole history, not the filtered list, so a filtered row
        // still shows its true balance.
        var balances = await ComputeRunningBalancesAsync(SelectedConta?.Id);
        // Uma recarga pedida depois (filtros mudados entretanto) mostra o seu próprio resultado.
        if (versao != _reloadVersion) return;
        Movements.Clear();
        foreach (var m in list)
        {
            // With no single account selected, balances is null and every row's SaldoAcumulado is
            // cleared. The Movement objects returned by the repository are modified directly.
            m.SaldoAcumulado = balances is not null && balances.TryGetValue(m.Id, out var b) ? b : null;
            Movements.Add(m);
        }
    }

    /// <summary>
    /// Calcula o saldo ACUMULADO de cada movimento das contas, partindo do
    /// <see cref="Account.SaldoInicial"/> e percorrendo TODOS os movimentos da
    /// conta em ordem cronológica (data asc, id asc). É independente dos filtros
    /// da listagem.
    /// Devolve null quando não há conta selecionada (todas).
    /// </summary>
    private async Task<Dictionary<int, decimal>?> ComputeRunningBalancesAsync(int? accountId)
    {
        if (accountId is null) return null;
        var account = await _accountRepo.GetByIdAsync(accountId.Value);
        if (account is null) return null;

        // Only the account is filtered: all dates, types and subcategories, with no search text.
        var all = await _movementRepo.GetAsync(new MovementFilter(null, null, accountId, null, null, null));
        // Ordering ties by Id keeps same-day balances stable across reloads.
        var ordered = all.OrderBy(m => m.Data).ThenBy(m => m.Id).ToList();

        var running = new Dictionary<int, decimal>(ordered.Count);
        var saldo = account.SaldoInicial;
        foreach (var m in ordered)
        {
            // Example: SaldoInicial 100, then an Entrada of 50 followed by a Saida of 30, gives
            // balances 150 and 120.
            saldo += SignedDelta(m.Tipo, m.Valor);
            running[m.Id] = saldo;
        }
        return running;
    }

    // Sinal de impacto no saldo da conta selecionada, por tipo.
    // Perna OUT de transferência = saída.
    private static decimal SignedDelta(TipoMovimento tipo, decimal valor) => tipo switch
    {
        TipoMovimento.Entrada => valor,
        TipoMovimento.Saida => -valor,
        TipoMovimento.Transferencia => -valor,
        TipoMovimento.CompraCartao => valor,
        TipoMovimento.Reembolso => -valor,
        _ => decimal.Zero,
    };

    /// <summary>
    /// The reload task is discarded so the setter returns at once. Overlapping reloads are settled
    /// by the version check in ReloadMovementsAsync.
    /// </summary>
    private void OnFilterChanged()
    {
        if (_suspendFilterReload) return;
        _ = ReloadMovementsAsync();
    }

    /// <summary>
    /// Generated hooks that run after each filter property takes a new value.
    /// </summary>
    partial void OnSelectedMesChanged(MesOption? value) => OnFilterChanged();

    partial void OnSelectedContaChanged(ContaOption? value) => OnFilterChanged();

    partial void OnSelectedTipoChanged(TipoOption? value) => OnFilterChanged();

    partial void OnSelectedSubcategoriaChanged(SubcategoriaFilterOption? value) => OnFilterChanged();

    partial void OnSearchTextChanged(string value) => OnFilterChanged();

    /// <summary>
    /// Accounts are read again here because they may have changed since the last LoadAsync. If none
    /// is active, the user gets an alert instead of the editor.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateMovement))]
    private async Task NewAsync(TipoMovimento tipo)
    {
        if (OpenEditorAsync is null) return;

        // Only active accounts are offered for a new movement.
        var accounts = (await _accountRepo.GetAllAsync()).Where(a => a.Ativa).ToList();
        if (accounts.Count == 0)
        {
            if (AlertAsync is not null)
                await AlertAsync("Crie uma conta ativa antes de registar movimentos.");
            return;
        }

        var designacoes = await _designacaoRepo.GetAllNamesAsync();
        // The movement type comes from the command parameter, so one command serves every kind of
        // new movement.
        var vm = new MovementEditorViewModel(accounts, _subcategoryRepo, _attachments, designacoes) { Tipo = tipo };

        // Pre-seleciona a conta atual no filtro e bloqueia a escolha de conta.
        if (SelectedConta?.Id is int contaAtualId)
        {
            // If the filtered account is inactive, it is not in the list. The editor then opens
            // unlocked, with nothing preselected.
            var contaDoFiltro = accounts.FirstOrDefault(a => a.Id == contaAtualId);
            if (contaDoFiltro is not null)
            {
                vm.SelectedAccount = contaDoFiltro;
                vm.AccountLocked = true;
            }
        }

        var result = await OpenEditorAsync(vm);
        if (result is null) return;

        // The movement and its splits are saved first. The description is then registered and the
        // screen reloaded.
        await _movementRepo.AddAsync(result.Value.Movement, result.Value.Splits);
        // Regista a designação para autocomplete posterior nos forms.
        await _designacaoRepo.EnsureExistsAsync(result.Value.Movement.Descricao);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditAsync()
    {
        // Transfer legs are checked before Tipo, so they always go to the transfer editor whatever
        // their type.
        if (Selected is null) return;

        // Pernas derivadas de transferência não são editadas individualmente —
        // editam a transferência inteira (origem+destino em simultâneo).
        if (Selected.IsTransferLeg)
        {
            await EditTransferAsync(Selected.Id);
            return;
        }

        // Compra no cartão e cashback do cartão (Reembolso) têm editores próprios.
        if (Selected.Tipo == TipoMovimento.CompraCartao)
        {
            await EditCardPurchaseAsync(Selected.Id);
            return;
        }
        if (Selected.Tipo == TipoMovimento.Reembolso)
        {
            await EditCashbackAsync(Selected.Id);
            return;
        }

        if (OpenEditorAsync is null) return;

        var existing = await _movementRepo.GetByIdAsync(Selected.Id);
        if (existing is null) return;

        // Unlike NewAsync, inactive accounts are included, so a movement on an inactive account
        // can still show its account.
        var accounts = (await _accountRepo.GetAllAsync()).ToList();

        var designacoes = await _designacaoRepo.GetAllNamesAsync();
        var vm = new MovementEditorViewModel(accounts, _subcategoryRepo, _attachments, designacoes, existing);
        var result = await OpenEditorAsync(vm);
        if (result is null) return;

        await _movementRepo.UpdateAsync(result.Value.Movement, result.Value.Splits);
        await _designacaoRepo.EnsureExistsAsync(result.Value.Movement.Descricao);
        await LoadAsync();
    }

    /// <summary>
    /// Only Data, Valor and Descricao are copied onto the freshly loaded movement, so its other
    /// fields are kept. The splits are replaced by those in the reply.
    /// </summary>
    private async Task EditCardPurchaseAsync(int movementId)
    {
        if (OpenPurchaseEditorAsync is null) return;
        var existing = await _movementRepo.GetByIdAsync(movementId);
        if (existing is null) return;

        var reply = await OpenPurchaseEditorAsync(existing);
        if (reply is null) return; // cancelado

        existing.Data = reply.Data;
        existing.Valor = reply.Valor;
        existing.Descricao = reply.Descricao;
        await _movementRepo.UpdateAsync(existing, reply.Splits);
        await _designacaoRepo.EnsureExistsAsync(existing.Descricao);
        await LoadAsync();
    }

    // Cashback é crédito no cartão.
    private async Task EditCashbackAsync(int movementId)
    {
        if (OpenCashbackEditorAsync is null) return;
        var existing = await _movementRepo.GetByIdAsync(movementId);
        if (existing is null) return;

        var reply = await OpenCashbackEditorAsync(existing);
        if (reply is null) return; // cancelado

        existing.Data = reply.Data;
        existing.Valor = reply.Valor;
        existing.Descricao = reply.Descricao;

        // Example: Valor 12.50 with subcategory 4 gives one split (4, 12.50, null). Without a
        // subcategory, the split list is empty.
        IReadOnlyList<MovementSplitInput> splits =
            reply.SubcategoryId is int sid
                ? new List<MovementSplitInput>
                {
                    new MovementSplitInput(sid, reply.Valor, null),
                }
                : new List<MovementSplitInput>();

        await _movementRepo.UpdateAsync(existing, splits);
        await _designacaoRepo.EnsureExistsAsync(existing.Descricao);
        await LoadAsync();
    }

    /// <summary>
    /// Abre o mesmo <see cref="TransferEditorViewModel"/> do botão "Nova
    /// transferência", já pré-preenchido com origem/destino/valor/data/notas da
    /// transferência existente, e aplica via <c>TransferRepository.UpdateAsync</c>.
    /// </summary>
    private async Task EditTransferAsync(int movementId)
    {
        if (OpenTransferEditorAsync is null) return;

        var transfer = await _transferRepo.GetByMovementIdAsync(movementId);
        // Both legs must load; otherwise nothing happens.
        if (transfer?.MovementOut is null || transfer.MovementIn is null) return;

        var origemId = transfer.MovementOut.AccountId;
        var destinoId = transfer.MovementIn.AccountId;

        // An inactive account stays in the list only when it is this transfer's origin or
        // destination, so the editor can show the current values.
        var accounts = (await _accountRepo.GetAllAsync())
            .Where(a => a.Ativa || a.Id == origemId || a.Id == destinoId)
            .ToList();

        // Value, date and notes are taken from the outgoing leg.
        var editData = new TransferEditData(
            TransferId: transfer.Id,
            ContaOrigemId: origemId,
            ContaDestinoId: destinoId,
            Valor: transfer.MovementOut.Valor,
            Data: transfer.MovementOut.Data,
            Notas: transfer.MovementOut.Notas);

        var vm = new TransferEditorViewModel(accounts, editData);
        var result = await OpenTransferEditorAsync(vm);
        if (result?.TransferId is not int tid) return;

        // The description comes from the editor result, not from the loaded transfer.
        await _transferRepo.UpdateAsync(
            tid,
            result.ContaOrigemId,
            result.ContaDestinoId,
            result.Valor,
            result.Data,
            result.Descricao,
            result.Notas);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        if (Selected is null) return;
        if (ConfirmAsync is not null)
        {
            var msg = Selected.IsTransferLeg
                ? $"\"{Selected.Descricao}\" de {Selected.Data:dd/MM/yyyy} é uma perna de transferência. Eliminar apaga ambas as pernas. Continuar?"
                : $"Eliminar o movimento \"{Selected.Descricao}\" de {Selected.Data:dd/MM/yyyy}?";
            if (!await ConfirmAsync(msg)) return;
        }
        // Selected is cleared after the delete so Edit and Delete turn off before the reload.
        await _movementRepo.DeleteAsync(Selected.Id);
        Selected = null;
        await LoadAsync();
    }

    private bool HasSelection => Selected is not null;
    /// <summary>
    /// Availability depends only on HasAccounts, the same for every movement type.
    /// </summary>
    private bool CanCreateMovement(TipoMovimento tipo) => HasAccounts;

    /// <summary>Mostra as ações do cartão (compra, pagamento, reembolso) só quando o filtro
    /// está num cartão.</summary>
    public bool IsCartaoSelecionado => SelectedConta?.EhCartao ?? false;
}
