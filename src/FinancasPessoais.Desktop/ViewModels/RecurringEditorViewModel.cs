/*
 * Backs the form for creating or editing a recurring movement. The constructor copies an existing
 * movement, plus an optional occurrence whose date may be moved, into observable properties.
 * LoadAsync must then be awaited to fill the subcategory options and select the saved one. Changes
 * to description, accounts, type and value re-raise IsValid. ApplyToModel writes the form back
 * onto the existing instance or a new one, and assumes an account is selected.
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
/// ViewModel do editor de despesa recorrente (criar novo ou editar existente).
/// </summary>
public partial class RecurringEditorViewModel : ObservableObject
{
    public string Title { get; }

    public IReadOnlyList<Account> Accounts { get; }

    /// <summary>
    /// The type choices shown to the user; Saida comes first and is also the default of Tipo.
    /// </summary>
    public TipoMovimento[] TiposPermitidos { get; } =
    [
        TipoMovimento.Saida,
        TipoMovimento.Entrada,
        TipoMovimento.Transferencia
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _descricao = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private Account? _selectedAccount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private Account? _selectedAccountDestino;
    /// <summary>
    /// Changing Tipo re-raises IsTransfer as well as IsValid, so transfer-only fields and
    /// validation refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTransfer))]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private TipoMovimento _tipo = TipoMovimento.Saida;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _valor;
    /// <summary>
    /// The subcategory is optional: it is not part of IsValid and is discarded for transfers.
    /// </summary>
    [ObservableProperty] private SubcategoryOption? _selectedSubcategory;
    public ObservableCollection<SubcategoryOption> SubcategoryOptions { get; } = new();
    [ObservableProperty] private Periodicidade _periodicidade = Periodicidade.Mensal;
    /// <summary>
    /// Dates are held as DateTimeOffset for binding and converted to DateOnly through their local
    /// date in ApplyToModel and ProximaOcorrenciaNova.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _dataInicio = DateTimeOffset.UtcNow;
    [ObservableProperty] private bool _hasProximaOcorrencia;
    [ObservableProperty] private DateTimeOffset _proximaOcorrenciaData = DateTimeOffset.UtcNow;
    [ObservableProperty] private bool _hasDataFim;
    [ObservableProperty] private DateTimeOffset _dataFim = DateTimeOffset.UtcNow.AddYears(1);
    [ObservableProperty] private bool _hasNumOcorrencias;
    /// <summary>
    /// The default of 12 is only persisted when HasNumOcorrencias is set.
    /// </summary>
    [ObservableProperty] private int _numOcorrencias = 12;
    [ObservableProperty] private int _avisoDiasAntes = 3;
    [ObservableProperty] private EstadoRecorrencia _estado = EstadoRecorrencia.Ativo;

    public static Periodicidade[] PeriodicidadesPermitidas { get; } = Enum.GetValues<Periodicidade>();

    public static EstadoRecorrencia[] EstadosPermitidos { get; } = Enum.GetValues<EstadoRecorrencia>();

    private readonly ISubcategoryRepository _subcategoryRepo;
    private readonly RecurringMovement? _existing;

    public RecurringEditorViewModel(IReadOnlyList<Account> accounts, ISubcategoryRepository subcategoryRepo,
        RecurringMovement? existing = null, RecurringOccurrence? occurrence = null)
    {
        Title    = existing is null ? "Novo movimento recorrente" : "Editar movimento recorrente";
        Accounts = accounts;
        _subcategoryRepo = subcategoryRepo;
        _existing = existing;
        if (existing is null) return;

        Descricao = existing.Descricao;
        SelectedAccount = accounts.FirstOrDefault(a => a.Id == existing.AccountId);
        SelectedAccountDestino = accounts.FirstOrDefault(a => a.Id == existing.ContaDestinoId);
        Tipo = existing.Tipo;
        Valor = existing.Valor;
        Periodicidade = existing.Periodicidade;
        // ToDateTime(TimeOnly.MinValue) gives midnight with an unspecified kind, which becomes a
        // local-offset DateTimeOffset, so LocalDateTime later yields the same calendar day.
        DataInicio = existing.DataInicio.ToDateTime(TimeOnly.MinValue);
        HasDataFim = existing.DataFim is not null;
        // DataFim is only overwritten when an end exists, so enabling it later starts from the
        // default one year ahead.
        if (existing.DataFim is { } fim) DataFim = fim.ToDateTime(TimeOnly.MinValue);
        HasNumOcorrencias = existing.NumOcorrencias is not null;
        // Without a stored count, the default of 12 is kept for the input.
        NumOcorrencias = existing.NumOcorrencias ?? NumOcorrencias;
        AvisoDiasAntes = existing.AvisoDiasAntes;
        Estado = existing.Estado;

        // A ocorrência a partir da qual se editou pode ser movida para outra data no mesmo gesto.
        HasProximaOcorrencia = occurrence is not null;
        // Assignable only here because the property has no setter.
        ProximaOcorrenciaId = occurrence?.Id;
        if (occurrence is not null) ProximaOcorrenciaData = occurrence.DataPrevista.ToDateTime(TimeOnly.MinValue);
    }

    public bool IsEdicao => _existing is not null;

    /// <summary>Ocorrência cuja data pode ser alterada (só na edição).</summary>
    public int? ProximaOcorrenciaId { get; }

    /// <summary>Nova data pedida para <see cref="ProximaOcorrenciaId"/>.</summary>
    public DateOnly? ProximaOcorrenciaNova =>
        HasProximaOcorrencia ? DateOnly.FromDateTime(ProximaOcorrenciaData.LocalDateTime) : null;

    public async Task LoadAsync()
    {
        SubcategoryOptions.Clear();
        foreach (var o in await _subcategoryRepo.GetAllOptionsAsync())
            SubcategoryOptions.Add(o);
        // Selects the option matching the saved subcategory id; with no existing movement the
        // comparison is against null, leaving no matching option selected.
        SelectedSubcategory = SubcategoryOptions.FirstOrDefault(o => o.Id == _existing?.SubcategoryId);
    }

    /// <summary>Passa o formulário para o movimento recorrente a gravar (o existente, na edição).</summary>
    public RecurringMovement ApplyToModel()
    {
        // When editing, the loaded instance is changed in place rather than copied.
        var r = _existing ?? new RecurringMovement();
        // As navegações carregadas ficam de fora para que só contem os ids.
        r.Account = null;
        r.ContaDestino = null;
        r.Category = null;
        r.Subcategory = null;
        r.Descricao = Descricao.Trim();
        // The null-forgiving access throws if no account is selected, so this relies on IsValid
        // having been checked.
        r.AccountId = SelectedAccount!.Id;
        // A transfer keeps its destination account, while any other type clears it.
        r.ContaDestinoId = IsTransfer ? SelectedAccountDestino?.Id : null;
        r.Tipo = Tipo;
        r.Valor = Valor;
        // The reverse of the destination rule: transfers drop the subcategory.
        r.SubcategoryId = IsTransfer ? null : SelectedSubcategory?.Id;
        r.Periodicidade = Periodicidade;
        r.DataInicio = DateOnly.FromDateTime(DataInicio.LocalDateTime);
        r.DataFim = HasDataFim ? DateOnly.FromDateTime(DataFim.LocalDateTime) : null;
        r.NumOcorrencias = HasNumOcorrencias ? NumOcorrencias : null;
        r.AvisoDiasAntes = AvisoDiasAntes;
        r.Estado = Estado;
        return r;
    }

    public bool IsTransfer => Tipo == TipoMovimento.Transferencia;

    /// <summary>
    /// For example, a value of 0, a blank description, or a transfer whose destination equals its
    /// source account makes the form invalid.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Descricao) &&
        SelectedAccount is not null &&
        Valor > 0 &&
        (!IsTransfer || (SelectedAccountDestino is not null && SelectedAccountDestino != SelectedAccount));
}
