/*
 * Builds an income or expense breakdown by category for a date range, with an optional filter by
 * designation. InitializeAsync fills the designation list from the repository. RunAsync queries
 * IReportService and remembers the parameters it used. It flattens each category and its
 * subcategories into Linhas, makes one pie slice per top-level category, and prepares the
 * exportable Table. DrillDownAsync uses the remembered parameters plus the clicked row's category
 * and subcategory to fetch movements, which it passes to the UI-supplied ShowDetailAsync. The
 * export file name follows the type of the last run.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>Receitas ou despesas por categoria no intervalo, com donut de composição.</summary>
public partial class CategoryReportViewModel : ReportViewModelBase
{
    private readonly IReportService _reports;
    private readonly IDesignacaoRepository _designacaoRepo;

    public ObservableCollection<CategoryReportRow> Linhas { get; } = new();
    public ObservableCollection<string> Designacoes { get; } = new();

    [ObservableProperty] private ReportTipoOption _selectedTipo = ReportTipoOption.Despesa;
    /// <summary>
    /// Default start is day 1 of the current month, so the range covers the month so far.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _de = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
    [ObservableProperty] private DateTimeOffset _ate = DateTimeOffset.Now;
    /// <summary>
    /// A null filter is sent to the service as-is and is also remembered for the drill-down.
    /// </summary>
    [ObservableProperty] private string? _filtroDesignacao;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private ISeries[] _series = Array.Empty<ISeries>();

    /// <summary>Parâmetros do último Executar, para o drill-down reutilizar o mesmo intervalo/tipo/designação.</summary>
    private DateOnly _lastDe, _lastAte;
    private ReportTipoOption _lastTipo = ReportTipoOption.Despesa;
    private string? _lastFiltro;

    public ReportTipoOption[] Tipos => ReportTipoOption.All;

    /// <summary>Drill-down: (categoria, período, movimentos). Configurado pela camada de UI.</summary>
    public Func<string, string, IReadOnlyList<MovementDetailLine>, Task>? ShowDetailAsync { get; set; }

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    public CategoryReportViewModel(IReportService reports, IDesignacaoRepository designacaoRepo)
    {
        _reports = reports;
        _designacaoRepo = designacaoRepo;
    }

    public async Task InitializeAsync()
    {
        Designacoes.Clear();
        // Clears first, so calling InitializeAsync again replaces the list instead of duplicating
        // names.
        foreach (var d in await _designacaoRepo.GetAllNamesAsync()) Designacoes.Add(d);
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        IsBusy = true;
        try
        {
            var de = DateOnly.FromDateTime(De.LocalDateTime);
            var ate = DateOnly.FromDateTime(Ate.LocalDateTime);
            var report = await _reports.GetCategoryBreakdownAsync(de, ate, SelectedTipo.Tipo, FiltroDesignacao);

            // Stored only after the service call succeeds, so the drill-down always matches the
            // data on screen.
            _lastDe = de; _lastAte = ate; _lastTipo = SelectedTipo; _lastFiltro = FiltroDesignacao;

            Linhas.Clear();
            foreach (var l in report.Linhas)
            {
                // Each parent row is added before its subcategories, so the flat list reads as a
                // tree; BuildTable uses the same order.
                Linhas.Add(l);
                foreach (var sub in l.Subcategorias)
                    Linhas.Add(sub);
            }
            Total = report.Total;

            // Donut de composição — só as categorias de topo.
            Series = report.Linhas
                .Select(r => (ISeries)new PieSeries<double>
                {
                    // Each slice is labelled with the category name and holds one value, its Valor
                    // cast from decimal to double.
                    Name = r.Categoria,
                    Values = new[] { (double)r.Valor },
                })
                .ToArray();

            // de and ate are passed in so the subtitle shows the dates actually queried rather
            // than re-reading the pickers.
            Table = BuildTable(report, de, ate);
            HasData = report.Linhas.Count > 0;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DrillDownAsync(CategoryReportRow? row)
    {
        if (row is null || ShowDetailAsync is null) return;
        IsBusy = true;
        try
        {
            // For a parent row Subcategoria is null, so the whole category is requested; for a
            // subcategory row the query is narrowed to it.
            var detalhe = await _reports.GetCategoryMovementsAsync(_lastDe, _lastAte, _lastTipo.Tipo,
                row.Categoria, _lastFiltro, row.Subcategoria);
            var title = $"{_lastTipo.Display} · {_lastDe:dd/MM/yyyy} a {_lastAte:dd/MM/yyyy}";
            // For example, category "Casa" with subcategory "Luz" is shown as "Casa › Luz"; a
            // parent row shows just "Casa".
            var cat = row.Subcategoria is null ? row.Categoria : $"{row.Categoria} › {row.Subcategoria}";
            await ShowDetailAsync(cat, title, detalhe);
        }
        finally { IsBusy = false; }
    }

    private ReportTable BuildTable(CategoryReport report, DateOnly de, DateOnly ate)
    {
        // Parent rows have a null Subcategoria, which is written as an empty cell.
        var rows = report.Linhas
            .SelectMany(r => r.Subcategorias.Prepend(r))  // pai seguido das suas subcategorias
            .Select(r => (IReadOnlyList<string>)new[]
            {
                r.Categoria, r.Subcategoria ?? string.Empty,
                r.Valor.ToString("N2", Pt), r.Percentagem.ToString("N1", Pt)
            })
            .ToList();

        // The percentage in the totals row is the fixed text "100,0" in pt-PT decimal format, not
        // a sum of the row percentages.
        return new ReportTable
        {
            Title = SelectedTipo.Display + " por categoria",
            Subtitle = $"Período: {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}",
            Columns = new[] { "Categoria", "Subcategoria", "Valor", "%" },
            Rows = rows,
            TotalsRow = new[] { "Total", string.Empty, report.Total.ToString("N2", Pt), "100,0" },
            NumericColumns = new[] { 2, 3 },
            ColumnWidths = new[] { 2f, 2f, 1f, 0.7f },
        };
    }

    /// <summary>
    /// Any type other than Entrada gives the expenses file name; before the first run _lastTipo is
    /// Despesa, so that name is used.
    /// </summary>
    protected override string FileBaseName =>
        _lastTipo.Tipo != Core.Enums.TipoMovimento.Entrada ? "despesas-categoria" : "receitas-categoria";
}
