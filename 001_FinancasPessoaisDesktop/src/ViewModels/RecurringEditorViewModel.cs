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

    public TipoMovimento[] TiposPermitidos { get; } =
    [
        TipoMovimento.Despesa,
        TipoMovimento.Receita,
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
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTransfer))]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private TipoMovimento _tipo = TipoMovimento.Despesa;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _valor;
    [ObservableProperty] private SubcategoryOption? _selectedSubcategory;
    public ObservableCollection<SubcategoryOption> SubcategoryOptions { get; } = new();
    [ObservableProperty] private Periodicidade _periodicidade = Periodicidade.Mensal;
    [ObservableProperty] private DateTimeOffset _dataInicio = DateTimeOffset.UtcNow;
    [ObservableProperty] private bool _hasProximaOcorrencia;
    [ObservableProperty] private DateTimeOffset _proximaOcorrenciaData = DateTimeOffset.UtcNow;
    [ObservableProperty] private bool _hasDataFim;
    [ObservableProperty] private DateTimeOffset _dataFim = DateTimeOffset.UtcNow.AddYears(1);
    [ObservableProperty] private bool _hasNumOcorrencias;
    [ObservableProperty] private int _numOcorrencias = 12;
    [ObservableProperty] private int _avisoDiasAntes = 3;
    [ObservableProperty] private EstadoRecorrencia _estado = EstadoRecorrencia.Ativa;

    public RecurringEditorViewModel(string title, IReadOnlyList<Account> accounts)
    {
        Title    = title;
        Accounts = accounts;
    }

    public bool IsTransfer => Tipo == TipoMovimento.Transferencia;

    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Descricao) &&
        SelectedAccount is not null &&
        Valor > 0 &&
        (!IsTransfer || (SelectedAccountDestino is not null && SelectedAccountDestino != SelectedAccount));
}
