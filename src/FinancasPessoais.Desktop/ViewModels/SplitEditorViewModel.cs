/*
 * Edits the parts of one movement's split and keeps the totals and validation in step with them.
 * Every row enters through AddRow, which subscribes to its PropertyChanged, and leaves through
 * Remove, which unsubscribes. Both a row edit and a change to the collection call Recompute, which
 * raises notifications for every derived property. The constructor copies the initial rows, so
 * edits leave the passed objects unchanged, and Snapshot returns fresh copies of the positive rows
 * for saving.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Edita o desdobramento de um movimento em várias partes (subcategorias
/// e/ou transferências para outras contas).
/// <para>
/// A soma/diferença/aviso refrescam de cada vez que uma linha muda ou
/// o conjunto de linhas é alterado.
/// </para>
/// </summary>
public partial class SplitEditorViewModel : ObservableObject
{
    /// <summary>
    /// Movement type, passed to OpenNewCategoryAsync so that a new subcategory is created for the
    /// same type.
    /// </summary>
    private readonly TipoMovimento _tipo;

    public ObservableCollection<SubcategoryOption> SubcategoryOptions { get; }
    public IReadOnlyList<Account> TransferAccountOptions { get; }
    public ObservableCollection<SplitRow> Rows { get; } = [];

    public bool AllowTransfers { get; }
    public decimal ValorMovimento { get; }
    public string Descricao { get; }

    /// <summary>
    /// Liga-se ao atalho para criar uma subcategoria a partir da própria
    /// janela (de acordo com o tipo do movimento).
    /// </summary>
    public Func<TipoMovimento, Task<SubcategoryOption?>>? OpenNewCategoryAsync { get; set; }

    public SplitEditorViewModel(
        decimal valorMovimento,
        string descricao,
        IReadOnlyList<SubcategoryOption> subcategoryOptions,
        IReadOnlyList<Account> transferAccountOptions,
        bool allowTransfers,
        TipoMovimento tipoMovimento,
        IEnumerable<SplitRow> linhasIniciais)
    {
        ValorMovimento = valorMovimento;
        Descricao = descricao;
        // Copied into an observable collection so that NovaCategoriaAsync can append a created
        // subcategory and bound lists update.
        SubcategoryOptions = new ObservableCollection<SubcategoryOption>(subcategoryOptions);
        TransferAccountOptions = transferAccountOptions;
        AllowTransfers = allowTransfers;
        _tipo = tipoMovimento;

        // Subscribed before the initial rows are added, so each AddRow already triggers Recompute.
        Rows.CollectionChanged += OnRowsChanged;

        foreach (var row in linhasIniciais)
            AddRow(new SplitRow
            {
                IsTransfer = row.IsTransfer,
                SelectedSubcategory = row.SelectedSubcategory,
                SelectedTransferAccount = row.SelectedTransferAccount,
                Valor = row.Valor,
            });

        // Uma única linha a zero herda o valor todo; sem linhas, cria-se
        // uma com o valor todo. Com várias, mantêm-se como foram guardadas.
        if (Rows.Count == 1 && Rows[0].Valor == 0)
            Rows[0].Valor = valorMovimento;

        // With no initial rows, one row for the full value is created, so Rows is never empty
        // after construction.
        if (Rows.Count == 0)
            AddRow(new SplitRow { Valor = valorMovimento });
    }

    // ====================================================================
    //  Soma / validação — recomputados de cada vez que algo muda.
    // ====================================================================
    public decimal Soma => Rows.Sum(r => r.Valor);

    /// <summary>A mais (ou por distribuir, se for negativo) face ao movimento.</summary>
    public decimal Diferenca => Soma - ValorMovimento;

    /// <summary>
    /// Exact decimal equality is used, with no tolerance.
    /// </summary>
    public bool SomaCoincide => Diferenca == 0;

    public string SomaLabel
        => $"Soma das partes: {Soma:N2} €   ·   Movimento: {ValorMovimento:N2} €";

    public string DiferencaLabel
        => Diferenca > 0 ? $"As partes excedem o movimento em {Diferenca:N2} €."
         : Diferenca == 0 ? "As partes somam o valor do movimento."
         : $"Faltam {-Diferenca:N2} € para chegar ao valor do movimento.";

    /// <summary>
    /// A transfer row needs an account and any other row needs a subcategory; the other field is
    /// not checked. An empty list counts as incomplete, and the sum is not part of this check.
    /// </summary>
    public bool LinhasCompletas => Rows.Count > 0 && Rows.All(r =>
        r.IsTransfer ? r.SelectedTransferAccount != null : r.SelectedSubcategory != null);

    /// <summary>O que impede confirmar; vazio quando nada impede.</summary>
    public string ImpedimentoLabel
        => LinhasCompletas ? "" : "Escolha o destino de todas as partes para poder confirmar.";

    public bool TemImpedimento => !LinhasCompletas;

    /// <summary>
    /// True when any row is zero or negative; Snapshot drops such rows.
    /// </summary>
    public bool TemLinhasAZero => Rows.Any(r => r.Valor <= 0);

    // ====================================================================
    //  Acções da janela.
    // ====================================================================
    [RelayCommand]
    private void AddCategoria() => AddRow(new SplitRow { Valor = Restante() });

    [RelayCommand]
    private void AddTransferencia() => AddRow(new SplitRow { IsTransfer = true, Valor = Restante() });

    [RelayCommand]
    private async Task NovaCategoriaAsync()
    {
        // Without the hook, the command does nothing.
        if (OpenNewCategoryAsync is null) return;

        var criada = await OpenNewCategoryAsync(_tipo);
        if (criada is null) return;

        // The created option is appended only to this editor's list, and no row selects it
        // automatically.
        SubcategoryOptions.Add(criada);
    }

    [RelayCommand]
    private void Remove(SplitRow? row)
    {
        if (row is null) return;

        // Unsubscribing first stops the removed row from triggering Recompute if it is edited
        // later.
        row.PropertyChanged -= OnRowChanged;
        Rows.Remove(row);
    }

    /// <summary>O que falta para chegar ao movimento — valor-padrão de uma linha nova.</summary>
    private decimal Restante()
    {
        var falta = ValorMovimento - Soma;
        // Clamped at zero, so over-allocated splits never produce negative defaults.
        return falta > 0 ? falta : 0;
    }

    private void AddRow(SplitRow row)
    {
        // Subscribing before adding ensures that later value or destination edits on this row
        // refresh the totals.
        row.PropertyChanged += OnRowChanged;
        Rows.Add(row);
    }

    /// <summary>As linhas actuais válidas para gravar (valor positivo).</summary>
    public IReadOnlyList<SplitRow> Snapshot()
        => Rows.Where(r => r.Valor > 0).Select(r => new SplitRow
        {
            IsTransfer = r.IsTransfer,
            SelectedSubcategory = r.SelectedSubcategory,
            SelectedTransferAccount = r.SelectedTransferAccount,
            Valor = r.Valor,
        }).ToList();

    private void OnRowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Recompute();

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Recompute();

    /// <summary>
    /// The derived properties are computed on every read, so these notifications only make bindings
    /// re-read them; any new derived property needs its name added here to refresh.
    /// </summary>
    private void Recompute()
    {
        OnPropertyChanged(nameof(Soma));
        OnPropertyChanged(nameof(Diferenca));
        OnPropertyChanged(nameof(SomaCoincide));
        OnPropertyChanged(nameof(SomaLabel));
        OnPropertyChanged(nameof(DiferencaLabel));
        OnPropertyChanged(nameof(LinhasCompletas));
        OnPropertyChanged(nameof(ImpedimentoLabel));
        OnPropertyChanged(nameof(TemImpedimento));
        OnPropertyChanged(nameof(TemLinhasAZero));
    }
}
