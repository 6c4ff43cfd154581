/*
 * Backs the dialog that creates or edits one movement. It binds account, type, date, amount,
 * description, notes and an attachment, and splits the amount over subcategories or internal
 * transfers. The constructor either copies an existing movement into the bindable properties or
 * starts a fresh one. LoadAsync must then run: it loads the subcategory options for the current
 * type, rebuilds the split rows and arms type-change handling. Every row and the Splits collection
 * itself are watched, so any edit re-raises the derived sum, balance and validity properties.
 * ApplyToModel writes everything back into the same Movement instance and builds the split inputs
 * for saving.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

public partial class MovementEditorViewModel : ObservableObject
{
    // Tipos selecionáveis no combo de Tipo.
    public static TipoMovimento[] TiposPermitidos { get; } =
    [
        TipoMovimento.Entrada,
        TipoMovimento.Saida
    ];

    /// <summary>
    /// The instance that ApplyToModel mutates and returns; when editing it is the very object
    /// passed to the constructor, not a copy.
    /// </summary>
    private readonly Movement _movement;

    public IReadOnlyList<Account> Accounts { get; }

    /// <summary>
    /// Transfer destinations exclude the chosen account, so changing it must refresh that list as
    /// well as validity.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(TransferAccountOptions))]
    private Account? _selectedAccount;

    [ObservableProperty]
    private bool _accountLocked;

    private readonly ISubcategoryRepository _subcatRepo;
    private readonly IAttachmentService _attachments;
    /// <summary>
    /// Stays false until LoadAsync finishes, so setting Tipo in the constructor does not trigger a
    /// reload that would discard splits.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Changing the type also changes whether transfer parts are allowed, which is only for debits.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(AllowTransferSplits))] private TipoMovimento _tipo = TipoMovimento.Saida;

    /// <summary>Descrições distintas já usadas nos movimentos — fonte do autocompletar.</summary>
    public IReadOnlyList<string> Designacoes { get; }

    /// <summary>Interação de UI: abre o seletor de ficheiros e devolve o caminho escolhido.</summary>
    public Func<Task<string?>>? PickAttachmentAsync { get; set; }

    [RelayCommand]
    private async Task AttachAsync()
    {
        // Without a picker hook, or when the user cancels with a null or empty path, nothing
        // changes and the current attachment is kept.
        if (PickAttachmentAsync is null) return;
        var sourcePath = await PickAttachmentAsync();
        if (string.IsNullOrEmpty(sourcePath)) return;

        // A previous copy made in this dialog is deleted once a new source path has been chosen, and
        // the name returned by the copy replaces it. The saved movement's own file stays until
        // ApplyToModel, so cancelling keeps it.
        if (!string.IsNullOrEmpty(AnexoFileName) && AnexoFileName != _movement.AnexoPath)
            _attachments.Delete(AnexoFileName);
        AnexoFileName = await _attachments.CopyAsync(sourcePath);
    }

    /// <summary>
    /// Shows the text after the first underscore, e.g. "abc_recibo.pdf" gives "recibo.pdf", while
    /// "recibo.pdf" or "abc_" are returned whole because there is no underscore or nothing follows
    /// it.
    /// </summary>
    private static string ExtractOriginalName(string fileName)
    {
        var separator = fileName.IndexOf('_');
        return separator >= 0 && separator < fileName.Length - 1
            ? fileName[(separator + 1)..]
            : fileName;
    }

    /// <summary>
    /// Any change to the stored name refreshes the open/remove commands' CanExecute, the label and
    /// HasAttachment together.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(OpenAttachmentCommand))] [NotifyCanExecuteChangedFor(nameof(RemoveAttachmentCommand))]
    [NotifyPropertyChangedFor(nameof(AnexoLabel))] [NotifyPropertyChangedFor(nameof(HasAttachment))]
    private string? _anexoFileName;
    public bool HasAttachment => !string.IsNullOrEmpty(AnexoFileName);
    public string AnexoLabel => string.IsNullOrEmpty(AnexoFileName) ? "(sem anexo)" : ExtractOriginalName(AnexoFileName);

    [RelayCommand(CanExecute = nameof(HasAttachment))]
    private void OpenAttachment()
    {
        if (string.IsNullOrEmpty(AnexoFileName)) return;
        var fullPath = _attachments.GetFullPath(AnexoFileName);
        // Nothing happens if the stored file is gone. UseShellExecute lets the operating system
        // open the path with the default application for its type.
        if (File.Exists(fullPath))
            Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
    }

    [RelayCommand(CanExecute = nameof(HasAttachment))]
    private void RemoveAttachment()
    {
        if (string.IsNullOrEmpty(AnexoFileName)) return;
        // A copy made in this dialog is deleted now; the saved movement's file only when it is saved.
        if (AnexoFileName != _movement.AnexoPath) _attachments.Delete(AnexoFileName);
        AnexoFileName = null;
    }

    /// <summary>
    /// ApplyToModel keeps only the local calendar date of this value.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _data = DateTimeOffset.Now;
    /// <summary>
    /// The split sum is compared against Valor, so the balance and summary must refresh with it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsValid))] [NotifyPropertyChangedFor(nameof(SplitsBalanceOk))] [NotifyPropertyChangedFor(nameof(SplitsSummary))] [NotifyPropertyChangedFor(nameof(SplitsDesalinhados))] private decimal _valor;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsValid))] private string _descricao = string.Empty;
    [ObservableProperty] private string? _notas;
    public bool IsNew { get; }
    public string Title => IsNew ? "Novo movimento" : "Editar movimento";

    /// <summary>
    /// Example: a chosen account, Valor 25 and description "Café" are still invalid if a divided
    /// movement's parts sum to 20.
    /// </summary>
    public bool IsValid
        => SelectedAccount is not null
           && Valor > 0
           && !string.IsNullOrWhiteSpace(Descricao)
           && SplitsBalanceOk;

    /// <summary>Lista de subcategorias actuais, filtradas pelo tipo seleccionado.</summary>
    public ObservableCollection<SubcategoryOption> SubcategoryOptions { get; } = [];

    /// <summary>
    /// Distribuição do movimento. Mesmo para 1 categoria (cenário comum)
    /// ou para N partes (cenário "Dividir") — banda 2 do diálogo único fica hidden
    /// enquanto Splits.Count == 1 exceto se a única linha for Transfer interno.
    /// </summary>
    public ObservableCollection<SplitRow> Splits { get; } = [];

    /// <summary>Snapshot dos splits existentes no movimento (Edicao) para hidratar Splits em LoadAsync.</summary>
    private IReadOnlyList<MovementSplitInput> ExistingSplits { get; } = [];

    public MovementEditorViewModel(
        IReadOnlyList<Account> accounts,
        ISubcategoryRepository subcatRepo,
        IAttachmentService attachments,
        IReadOnlyList<string> designacoes,
        Movement? existing = null)
    {
        Accounts = accounts;
        Designacoes = designacoes;
        _subcatRepo = subcatRepo;
        _attachments = attachments;

        // Qualquer alteração à colecção ou a um split reavalia o saldo
        Splits.CollectionChanged += OnSplitsChanged;

        // A null existing movement means creation; the first account is preselected, or null when
        // the list is empty, which keeps IsValid false.
        if (existing is null)
        {
            _movement = new Movement();
            IsNew = true;
            SelectedAccount = accounts.FirstOrDefault();
        }
        else
        {
            _movement = existing;
            IsNew = false;
            // An account id not present in the list leaves SelectedAccount null.
            SelectedAccount = accounts.FirstOrDefault(a => a.Id == existing.AccountId);
            Tipo = existing.Tipo;
            // The stored DateOnly becomes midnight of that day.
            Data = new DateTimeOffset(existing.Data.ToDateTime(TimeOnly.MinValue));
            Valor = existing.Valor;
            Descricao = existing.Descricao;
            Notas = existing.Notas;
            AnexoFileName = existing.AnexoPath;
            // Only a snapshot is taken here; rows are built in LoadAsync once subcategory options
            // exist to match against.
            ExistingSplits = existing.Splits
                .Select(s => new MovementSplitInput(s.SubcategoryId, s.Valor, s.TransferToAccountId))
                .ToList();
        }
    }

    public async Task LoadAsync()
    {
        // Options must be loaded first, because rows look up their subcategory in
        // SubcategoryOptions by id.
        await ReloadSubcategoriesAsync();

        // Hidratar Splits das linhas existentes (Edicao) — separado da criação inicial
        // para garantir que SubcategoryOptions/Accounts já estão povoadas.
        foreach (var existente in ExistingSplits)
        {
            var row = new SplitRow { Valor = existente.Valor };
            // A destination account marks a transfer row. Otherwise the subcategory is matched by
            // id, and an id missing from the current options leaves the row without a subcategory.
            if (existente.TransferToAccountId is int destId)
            {
                row.IsTransfer = true;
                row.SelectedTransferAccount = Accounts.FirstOrDefault(a => a.Id == destId);
            }
            else
            {
                row.SelectedSubcategory = SubcategoryOptions.FirstOrDefault(o => o.Id == existente.SubcategoryId);
            }
            AddSplitRow(row);
        }

        // Garante pelo menos 1 linha vazia para o utilizador preencher (cenário simples).
        // Em edição de movimento com 1 só split, esta extra fica oculta pelo auto-collapse
        // do diálogo (banda 2 só aparece quando Splits.Count > 1 ou IsTransfer linha é dominante).
        EnsureLinhaVazia();
        // Set last, so that only later type changes reload options and clear the rows.
        _loaded = true;
    }

    private void EnsureLinhaVazia()
    {
        // Only adds a row when the list is empty, so after LoadAsync PrimeiroSplit is never null.
        if (Splits.Count == 0)
            AddSplitRow(new SplitRow());
    }

    private async Task ReloadAndClearSplitsAsync()
    {
        // Rows are dropped before reloading because subcategories of the old type would not match
        // the new options.
        Splits.Clear();
        await ReloadSubcategoriesAsync();
        EnsureLinhaVazia();
    }

    /// <summary>Hook for opening the full split-category picker dialog. Set by the View.</summary>
    public Func<SplitEditorViewModel, Task<SplitEditorResult?>>? OpenSplitEditorAsync { get; set; }

    /// <summary>
    /// Abre o seletor de subcategoria nova (filtrado ao tipo do movimento).
    /// Aqui basta criar e seleccionar.
    /// </summary>
    public Func<TipoMovimento, Task<SubcategoryOption?>>? OpenNewCategoryAsync { get; set; }

    [RelayCommand]
    private async Task NovaCategoriaAsync()
    {
        if (OpenNewCategoryAsync is null) return;
        var criada = await OpenNewCategoryAsync(Tipo);
        if (criada is null) return;

        // The new option is appended locally rather than reloaded, and it is assigned to the first
        // row, the simple single-category case.
        SubcategoryOptions.Add(criada);
        var first = PrimeiroSplit;
        if (first is not null) first.SelectedSubcategory = criada;
    }

    [RelayCommand]
    private async Task DividirAsync()
    {
        if (OpenSplitEditorAsync is null) return;
        // Rows with neither a subcategory nor a transfer account, such as the blank default row,
        // are not passed to the split editor.
        var selecionados = Splits
            .Where(s => s.SelectedSubcategory is not null || s.SelectedTransferAccount is not null);
        var editVm = new SplitEditorViewModel(
            Valor,
            string.IsNullOrWhiteSpace(Descricao) ? "(movimento sem descrição)" : Descricao,
            SubcategoryOptions.ToList(),
            TransferAccountOptions.ToList(),
            AllowTransferSplits,
            Tipo,
            selecionados);
        var result = await OpenSplitEditorAsync(editVm);
        if (result is null) return;

        // Substituir splits atuais pelo resultado do editor
        foreach (var s in Splits)
            s.PropertyChanged -= OnSplitItemChanged;
        Splits.Clear();
        foreach (var row in result.Rows)
            AddSplitRow(row);
        EnsureLinhaVazia();

        // The split editor may return a new total; when it is null the current Valor stays.
        if (result.NovoValor is decimal newValor)
            Valor = newValor; // disparará IsValid recompute
        // Raised explicitly, because the Valor setter only refreshes some of the split-derived
        // properties.
        RaiseSplitsRecomputed();
    }

    private async Task ReloadSubcategoriesAsync()
    {
        var tipo = Tipo;
        var options = await _subcatRepo.GetOptionsForMovementTypeAsync(tipo);
        // A later type change started its own reload, which fills the list.
        if (tipo != Tipo) return;
        SubcategoryOptions.Clear();
        foreach (var o in options) SubcategoryOptions.Add(o);
    }

    partial void OnTipoChanged(TipoMovimento value)
    {
        // Ignored before LoadAsync; afterwards the reload is started without being awaited.
        if (!_loaded) return;
        // Troca de Tipo invalida lista de subcategorias (D/C) — descarta splits para evitar mismatch duro.
        _ = ReloadAndClearSplitsAsync();
    }

    private void AddSplitRow(SplitRow row)
    {
        // Every row passes through here so that edits to its fields recompute the sum and
        // validity.
        row.PropertyChanged += OnSplitItemChanged;
        Splits.Add(row);
    }

    private void OnSplitsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => RaiseSplitsRecomputed();

    private void OnSplitItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => RaiseSplitsRecomputed();

    /// <summary>
    /// Every property derived from the rows is raised here, since none of them store state.
    /// </summary>
    private void RaiseSplitsRecomputed()
    {
        OnPropertyChanged(nameof(SomaSplits));
        OnPropertyChanged(nameof(SplitsBalanceOk));
        OnPropertyChanged(nameof(SplitsSummary));
        OnPropertyChanged(nameof(SplitsDesalinhados));
        OnPropertyChanged(nameof(IsDividido));
        OnPropertyChanged(nameof(PrimeiroSplit));
        OnPropertyChanged(nameof(IsValid));
    }

    public decimal SomaSplits => Splits.Sum(s => s.Valor);
    public bool AllowTransferSplits => Tipo == TipoMovimento.Saida;

    /// <summary>Outras contas activas (excluindo a conta origem) para o ComboBox de Destino em Transfer-split.</summary>
    public IEnumerable<Account> TransferAccountOptions
        => Accounts.Where(a => a.Id != SelectedAccount?.Id);

    /// <summary>True ⇒ Banda 2 do diálogo (splits + "Dividir…") deve ser visível.
    /// Critério: mais do que 1 linha visível, OU a única linha é Transfer interno.</summary>
    public bool IsDividido => Splits.Count > 1 || Splits.Any(s => s.IsTransfer);

    /// <summary>Expor primeira linha para bindings que não suportam indexação direita (Avalonia 11 simples).</summary>
    public SplitRow? PrimeiroSplit => Splits.FirstOrDefault();

    /// <summary>
    /// An undivided movement always balances, even with an empty row, because ApplyToModel then
    /// assigns the whole Valor itself.
    /// </summary>
    public bool SplitsBalanceOk
    {
        get
        {
            if (!IsDividido) return true;
            // Todas as linhas válidas: subcategoria não-null (Simples) OU TransferAccount não-null.
            var todasValidas = Splits.All(s => s.IsTransfer
                ? s.SelectedTransferAccount is not null
                : s.SelectedSubcategory is not null);
            if (!todasValidas) return false;
            // Exact decimal comparison: with Valor 100, parts 60 and 40 balance, while 60 and
            // 39.99 do not.
            return SomaSplits == Valor;
        }
    }

    public string SplitsSummary
    {
        get
        {
            if (!IsDividido) return string.Empty;
            var icon = SomaSplits == Valor ? "✓" : "≠";
            // For example "2 partes · soma 60,00 € de 100,00 € ≠", with the number format of the
            // current culture.
            return $"{Splits.Count} partes · soma {SomaSplits:N2} € de {Valor:N2} € {icon}";
        }
    }

    public bool SplitsDesalinhados => IsDividido && SomaSplits != Valor;

    public (Movement Movement, IReadOnlyList<MovementSplitInput> Splits) ApplyToModel()
    {
        // Assumes an account is selected, which IsValid guarantees, so call this only when IsValid
        // is true.
        _movement.AccountId = SelectedAccount!.Id;
        // The Account loaded with an edited movement would otherwise win over the new id on saving.
        _movement.Account = null!;
        _movement.Tipo = Tipo;
        _movement.Data = DateOnly.FromDateTime(Data.LocalDateTime);
        _movement.Valor = Valor;
        _movement.Descricao = Descricao.Trim();
        // The description is trimmed, and blank notes are stored as null.
        _movement.Notas = string.IsNullOrWhiteSpace(Notas) ? null : Notas;
        // The file that was replaced or removed goes now that the change is saved.
        if (!string.IsNullOrEmpty(_movement.AnexoPath) && _movement.AnexoPath != AnexoFileName)
            _attachments.Delete(_movement.AnexoPath);
        _movement.AnexoPath = AnexoFileName;

        // Cenário simples: 1 linha com subcategoria OU nenhuma.
        // Cenário dividido: usar as linhas concluídas.
        IReadOnlyList<MovementSplitInput> splits;
        if (!IsDividido)
        {
            // In the simple case the row's own amount is ignored: a subcategory on the single row
            // gets the whole Valor, and without one no split is saved.
            var primeiraSubcategoria = PrimeiroSplit?.SelectedSubcategory;
            splits = primeiraSubcategoria is null
                ? []
                : [new MovementSplitInput(primeiraSubcategoria.Id, Valor)];
        }
        else
        {
            // Rows missing their subcategory or destination are skipped. A transfer row gets a
            // null subcategory id and the destination account id.
            splits = Splits
                .Where(s => s.IsTransfer
                    ? s.SelectedTransferAccount is not null
                    : s.SelectedSubcategory is not null)
                .Select(s => s.IsTransfer
                    ? new MovementSplitInput(null, s.Valor, s.SelectedTransferAccount!.Id)
                    : new MovementSplitInput(s.SelectedSubcategory!.Id, s.Valor))
                .ToList();
        }

        return (_movement, splits);
    }
}
