using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Dados mínimos para registar uma compra no cartão.
/// </summary>
public record PurchaseInput(decimal Valor, string Descricao, IReadOnlyList<MovementSplitInput> Splits, DateOnly Data);

/// <summary>
/// ViewModel do quadro de registo e edição de uma compra no cartão. É
/// deliberadamente parecido com <see cref="MovementEditorViewModel"/> mas sem o
/// Tipo (sempre Despesa) nem a conta de débito (o cartão é o emissor).
/// </summary>
public partial class RegisterPurchaseViewModel : ObservableObject
{
    /// <summary>Valor único da compra.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(SplitsBalanceOk))]
    [NotifyPropertyChangedFor(nameof(SplitsSummary))]
    [NotifyPropertyChangedFor(nameof(SplitsDesalinhados))]
    private decimal _valor;

    /// <summary>Nome do cartão a que a compra fica associada.</summary>
    public string CartaoNome { get; }

    /// <summary>
    /// True quando o quadro está em modo "editar" — título e botão de
    /// confirmação mudam para refletir a edição.
    /// </summary>
    public bool IsEdicao { get; }

    /// <summary>Título do diálogo conforme a intenção.</summary>
    public string DialogTitle => IsEdicao ? "Editar compra" : "Registar compra";

    /// <summary>Legenda do botão de confirmação.</summary>
    public string ConfirmLabel => IsEdicao ? "Guardar" : "Registar";

    /// <summary>Subcategorias disponíveis para a compra.</summary>
    public ObservableCollection<SubcategoryOption> Subcategorias { get; }

    /// <summary>Designações existentes.</summary>
    public IReadOnlyList<string> Designacoes { get; }

    /// <summary>
    /// Contas disponíveis como destino de transferência num split. Cada split
    /// pode escolher ou uma subcategoria ou uma conta de destino.
    /// </summary>
    public IReadOnlyList<Account> TransferAccountOptions { get; }

    /// <summary>Quadro de registo de compra (criação, sem dados pré-preenchidos).</summary>
    public RegisterPurchaseViewModel(
        CardSummary cartao,
        IReadOnlyList<SubcategoryOption> subcategorias,
        IReadOnlyList<Account> transferAccounts,
        IReadOnlyList<string> designacoes)
        : this(cartao, subcategorias, transferAccounts, designacoes, existing: null,
               existingSplits: Array.Empty<MovementSplitInput>())
    {
    }

    /// <summary>Lista de subcategorias (linhas) do split.</summary>
    public ObservableCollection<SplitRow> Splits { get; } = new();

    /// <summary>Descrição da compra (ex: "Auchan", "Netflix").</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _descricao = string.Empty;

    /// <summary>Data da compra.</summary>
    [ObservableProperty] private DateTimeOffset _data = DateTimeOffset.Now;

    /// <summary>Quadro de edição (existing != null preenche os campos).</summary>
    public RegisterPurchaseViewModel(
        CardSummary cartao,
        IReadOnlyList<SubcategoryOption> subcategorias,
        IReadOnlyList<Account> transferAccounts,
        IReadOnlyList<string> designacoes,
        Movement? existing,
        IReadOnlyList<MovementSplitInput> existingSplits)
    {
        CartaoNome = cartao.ContaNome;
        Subcategorias = new ObservableCollection<SubcategoryOption>(subcategorias);
        TransferAccountOptions = transferAccounts;
        Designacoes = designacoes;
        Splits.CollectionChanged += OnSplitsChanged;

        if (existing is null)
        {
            AddSplitRow(new SplitRow());
            return;
        }
        IsEdicao = true;
        Descricao = existing.Descricao;
        Data = existing.Data.ToDateTime(TimeOnly.MinValue);
        foreach (var s in existingSplits)
        {
            var row = new SplitRow { Valor = s.Valor };
            if (s.TransferToAccountId is { } destId)
            {
                row.IsTransfer = true;
                row.SelectedTransferAccount = TransferAccountOptions.FirstOrDefault(a => a.Id == destId);
            }
            else
            {
                row.SelectedSubcategory = Subcategorias.FirstOrDefault(o => o.Id == s.SubcategoryId);
            }
            AddSplitRow(row);
        }
        if (Splits.Count == 0)
            AddSplitRow(new SplitRow());
        Valor = existing.Valor;
    }

    // ---------- Splits ----------

    public decimal SomaSplits => Splits.Sum(s => s.Valor);

    /// <summary>
    /// Indicador visual: o modal está "no modo dividido"? True quando há mais que um
    /// split OU um split de transferência.
    /// </summary>
    public bool IsDividido => Splits.Count > 1 || Splits.Any(s => s.IsTransfer);

    /// <summary>Linha do 1º split.</summary>
    public SplitRow? PrimeiroSplit => Splits.FirstOrDefault();

    public bool SplitsBalanceOk => IsDividido
        ? Splits.All(s => s.IsTransfer
            ? s.SelectedTransferAccount is not null
            : s.SelectedSubcategory is not null) && SomaSplits == Valor
        : PrimeiroSplit?.SelectedSubcategory is not null;

    /// <summary>Resumo textual actual dos splits.</summary>
    public string SplitsSummary => IsDividido
        ? $"{Splits.Count} partes · soma {SomaSplits:N2} € de {Valor:N2} € {(SomaSplits == Valor ? "✓" : "≠")}"
        : string.Empty;

    /// <summary><c>true</c> quando há divisão activa e a soma dos componentes não bate certo com o valor da compra.</summary>
    public bool SplitsDesalinhados => IsDividido && SomaSplits != Valor;

    public bool IsValid => Valor > 0 && !string.IsNullOrWhiteSpace(Descricao) && SplitsBalanceOk;

    /// <summary>Abre o diálogo de dividir. Preenchido pela janela.</summary>
    public Func<SplitEditorViewModel, Task<SplitEditorResult?>>? OpenSplitEditorAsync { get; set; }

    /// <summary>Pede à janela que crie uma nova categoria.</summary>
    public Func<TipoMovimento, Task<SubcategoryOption?>>? OpenNewCategoryAsync { get; set; }

    /// <summary>Abre o diálogo "Criar nova categoria" sem sair do formulário.</summary>
    [RelayCommand]
    private async Task NovaCategoriaAsync()
    {
        if (OpenNewCategoryAsync is null) return;
        // Compra no cartão é sempre despesa.
        var nova = await OpenNewCategoryAsync(TipoMovimento.Saida);
        if (nova is null)
            return;
        Subcategorias.Add(nova);
        if (PrimeiroSplit is { } s)
            s.SelectedSubcategory = nova;
    }

    /// <summary>Divide a compra por várias subcategorias.</summary>
    [RelayCommand]
    private async Task DividirAsync()
    {
        if (OpenSplitEditorAsync is null)
            return;
        var editor = new SplitEditorViewModel(
            valorMovimento: Valor,
            descricao: string.IsNullOrWhiteSpace(Descricao) ? "(compra sem descrição)" : Descricao,
            subcategoryOptions: Subcategorias.ToList(),
            transferAccountOptions: TransferAccountOptions,
            allowTransfers: true,
            tipoMovimento: TipoMovimento.Saida,
            linhasIniciais: Splits.Where(s => s.SelectedSubcategory is not null || s.SelectedTransferAccount is not null));

        var result = await OpenSplitEditorAsync(editor);
        if (result is null)
            return;

        foreach (var s in Splits)
            s.PropertyChanged -= OnSplitItemChanged;
        Splits.Clear();
        foreach (var r in result.Rows)
            AddSplitRow(r);
        if (Splits.Count == 0)
            AddSplitRow(new SplitRow());
        if (result.NovoValor is { } v)
            Valor = v;
        RaiseSplitsRecomputed();
    }

    private void AddSplitRow(SplitRow row)
    {
        row.PropertyChanged += OnSplitItemChanged;
        Splits.Add(row);
    }

    private void OnSplitsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => RaiseSplitsRecomputed();

    private void OnSplitItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => RaiseSplitsRecomputed();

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

    /// <summary>Resultado do diálogo.</summary>
    public PurchaseInput ToInput()
    {
        var parts = IsDividido
            ? Splits.Where(s => s.IsTransfer
                    ? s.SelectedTransferAccount is not null
                    : s.SelectedSubcategory is not null)
                .Select(s => s.IsTransfer
                    ? new MovementSplitInput(
                        SubcategoryId: null,
                        Valor: s.Valor,
                        TransferToAccountId: s.SelectedTransferAccount!.Id)
                    : new MovementSplitInput(
                        SubcategoryId: s.SelectedSubcategory!.Id,
                        Valor: s.Valor,
                        TransferToAccountId: null))
                .ToList()
            : PrimeiroSplit?.SelectedSubcategory is { } sub
                ? new List<MovementSplitInput>
                {
                    new(sub.Id, Valor, null)
                  }
                : new List<MovementSplitInput>();

        return new PurchaseInput(
            Valor,
            Descricao.Trim(),
            parts,
            DateOnly.FromDateTime(Data.LocalDateTime));
    }
}
