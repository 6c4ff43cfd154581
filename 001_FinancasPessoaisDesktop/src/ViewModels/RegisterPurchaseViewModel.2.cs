using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// ViewModel do diálogo "Registar compra" (cartão de crédito).
/// </summary>
public partial class RegisterPurchaseViewModel : ObservableObject
{
    private string? _splitsSummary;
    private bool _isDividido;
    private bool _splitsDesalinhados;

    /// <summary>Título da janela do diálogo.</summary>
    public string DialogTitle { get; }

    /// <summary>Nome do cartão (apresentado no subtítulo).</summary>
    public string CartaoNome { get; }

    /// <summary>Descrição da compra (ex: "Auchan", "Netflix").</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _descricao = string.Empty;

    /// <summary>Designações afetas ao cartão.</summary>
    public IReadOnlyList<string> Designacoes { get; }

    /// <summary>Valor único da compra.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _valor;

    /// <summary>Resumo textual actual dos splits.</summary>
    public string? SplitsSummary
    {
        get => _splitsSummary;
        private set => SetProperty(ref _splitsSummary, value);
    }

    /// <summary>Indicador visual: o modal está "no modo dividido"?</summary>
    public bool IsDividido
    {
        get => _isDividido;
        private set => SetProperty(ref _isDividido, value);
    }

    /// <summary>Lista de subcategorias disponíveis (gerida pelo diálogo).</summary>
    public ObservableCollection<SubcategoryOption> Subcategorias { get; }

    /// <summary>Abre o diálogo "Criar nova categoria" sem sair do formulário.</summary>
    public IAsyncRelayCommand NovaCategoriaCommand { get; }

    /// <summary>Lista de subcategorias (linhas) do split.</summary>
    public ObservableCollection<SplitRow> Splits { get; } = new();

    /// <summary>Linha do 1º split.</summary>
    public SplitRow? PrimeiroSplit => Splits.Count > 0 ? Splits[0] : null;

    /// <summary>True se os splits não fecham face ao total.</summary>
    public bool SplitsDesalinhados
    {
        get => _splitsDesalinhados;
        private set => SetProperty(ref _splitsDesalinhados, value);
    }

    /// <summary>Divide a compra por várias subcategorias.</summary>
    public IAsyncRelayCommand DividirCommand { get; }

    /// <summary>Válido se descrição, valor e <c>Splits.Count &gt;= 1</c>.</summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Descricao)
        && Valor is > 0
        && Splits.Count >= 1;

    /// <summary>Data da compra. Inicializada por quem chama.</summary>
    [ObservableProperty] private DateTimeOffset _data;

    /// <summary>Texto do botão de confirmação ("Registar compra" / "Guardar alterações").</summary>
    public string ConfirmLabel { get; }

    public RegisterPurchaseViewModel(
        IReadOnlyList<string> designacoes,
        ObservableCollection<SubcategoryOption> subcategorias,
        IAsyncRelayCommand novaCategoriaCommand,
        string cartaoNome,
        string dialogTitle,
        string confirmLabel)
    {
        Designacoes        = designacoes;
        Subcategorias      = subcategorias;
        NovaCategoriaCommand = novaCategoriaCommand;
        CartaoNome         = cartaoNome;
        DialogTitle        = dialogTitle;
        ConfirmLabel       = confirmLabel;
    }
}
