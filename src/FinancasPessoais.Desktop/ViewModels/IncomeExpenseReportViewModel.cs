/*
 * Backs the income-versus-expense report screen. The constructor defaults the range to the twelve
 * calendar months ending now. RunAsync turns the range into dates, asks IReportService for the
 * report, and fills the rows, the totals, the column chart and the export table. It also records
 * the dates and filter it used, so that DrillDownAsync fetches one month's movements clipped to
 * that last run rather than to whatever the pickers show afterwards. DrillDownAsync then passes
 * them to the ShowDetailAsync callback.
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

public partial class IncomeExpenseReportViewModel : ReportViewModelBase
{
    private readonly IReportService _reports;
    private readonly IDesignacaoRepository _designacaoRepo;

    public IncomeExpenseReportViewModel(IReportService reports, IDesignacaoRepository designacaoRepo)
    {
        _reports = reports;
        _designacaoRepo = designacaoRepo;
        var today = DateTime.Today;
        // The start is the first day of the current month moved back eleven months, so the current
        // month is the twelfth.
        _de = new DateTimeOffset(new DateTime(today.Year, today.Month, 1).AddMonths(-11));
        _ate = DateTimeOffset.Now;
    }

    protected override string FileBaseName => "receitas-vs-despesas";

    public ObservableCollection<IncomeExpenseRow> Linhas { get; } = [];
    public ObservableCollection<string> Designacoes { get; } = [];

    [ObservableProperty] private DateTimeOffset _de;
    [ObservableProperty] private DateTimeOffset _ate;
    [ObservableProperty] private string? _filtroDesignacao;

    [ObservableProperty] private decimal _totalReceitas;
    [ObservableProperty] private decimal _totalDespesas;
    [ObservableProperty] private decimal _totalLiquido;

    [ObservableProperty] private ISeries[] _series = [];
    [ObservableProperty] private Axis[] _xAxes = [new Axis()];
    [ObservableProperty] private Axis[] _yAxes = [new Axis()];

    /// <summary>
    /// These are set only after the service call in RunAsync returns. If that call throws, they
    /// keep the range of the previous successful run.
    /// </summary>
    private DateOnly _lastDe;
    private DateOnly _lastAte;
    private string? _lastFiltro;

    /// <summary>
    /// Receives the title, the subtitle and the lines. While it is null, DrillDownAsync returns at
    /// once without querying.
    /// </summary>
    public Func<string, string, IReadOnlyList<MovementDetailLine>, Task>? ShowDetailAsync { get; set; }

    public async Task InitializeAsync()
    {
        Designacoes.Clear();
        foreach (var n in await _designacaoRepo.GetAllNamesAsync()) Designacoes.Add(n);
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        IsBusy = true;
        try
        {
            // LocalDateTime converts the picker value to local time before the time of day is
            // dropped.
            var de = DateOnly.FromDateTime(De.LocalDateTime);
            var ate = DateOnly.FromDateTime(Ate.LocalDateTime);
            var result = await _reports.GetIncomeVsExpenseAsync(de, ate, FiltroDesignacao);
            _lastDe = de;
            _lastAte = ate;
            _lastFiltro = FiltroDesignacao;

            Linhas.Clear();
            foreach (var l in result.Linhas) Linhas.Add(l);

            TotalReceitas = result.TotalReceitas;
            TotalDespesas = result.TotalDespesas;
            TotalLiquido = result.TotalLiquido;

            BuildChart(result);
            Table = BuildTable(result, de, ate);
            HasData = result.Linhas.Count > 0;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DrillDownAsync(IncomeExpenseRow? row)
    {
        if (row is null || ShowDetailAsync is null) return;
        IsBusy = true;
        try
        {
            var mStart = row.Mes;
            // This takes row.Mes as the first of its month: adding one month and stepping back one
            // day gives that month's last day.
            var mEnd = row.Mes.AddMonths(1).AddDays(-1);
            // The month is intersected with the last run's range. If that run started mid-month,
            // the first month's detail starts on that day instead of the 1st, and the last month
            // is cut the same way at its end.
            var de = mStart > _lastDe ? mStart : _lastDe;
            var ate = mEnd < _lastAte ? mEnd : _lastAte;
            var lines = await _reports.GetIncomeExpenseMovementsAsync(de, ate, _lastFiltro);
            var title = row.Mes.ToString("MMMM 'de' yyyy", Pt);
            var subtitle = $"Receitas e despesas · {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}";
            await ShowDetailAsync(title, subtitle, lines);
        }
        finally { IsBusy = false; }
    }

    private void BuildChart(IncomeExpenseReport report)
    {
        // Labels come from the same row order as the series values, so each label stays under its
        // pair of columns.
        var labels = report.Linhas.Select(l => l.Mes.ToString("MMM yy", Pt)).ToArray();

        Series =
        [
            new ColumnSeries<double> { Name = "Receitas", Values = report.Linhas.Select(l => (double)l.Receitas).ToArray() },
            new ColumnSeries<double> { Name = "Despesas", Values = report.Linhas.Select(l => (double)l.Despesas).ToArray() }
        ];

        XAxes = [new Axis { Labels = labels, LabelsRotation = -30, TextSize = 11 }];
        // Axis values are formatted with pt-PT group separators and no decimals.
        YAxes = [new Axis { Labeler = v => v.ToString("N0", Pt), TextSize = 11 }];
    }

    private ReportTable BuildTable(IncomeExpenseReport report, DateOnly de, DateOnly ate)
    {
        var rows = report.Linhas.Select(l => (IReadOnlyList<string>)
        [
            l.Mes.ToString("MMM yyyy", Pt), l.Receitas.ToString("N2", Pt), l.Despesas.ToString("N2", Pt), l.Liquido.ToString("N2", Pt)
        ]).ToList();

        return new ReportTable
        {
            Title = "Receitas vs Despesas",
            Subtitle = report.Linhas.Count > 0
                ? $"Período: {report.Linhas[0].Mes:MM/yyyy} a {report.Linhas[^1].Mes:MM/yyyy}"
                : $"Período: {de:MM/yyyy} a {ate:MM/yyyy}",
            Columns = ["Mês", "Receitas", "Despesas", "Líquido"],
            Rows = rows,
            TotalsRow = ["Total", report.TotalReceitas.ToString("N2", Pt),
                report.TotalDespesas.ToString("N2", Pt), report.TotalLiquido.ToString("N2", Pt)],
            NumericColumns = [1, 2, 3]
        };
    }

    /// <summary>
    /// This sets pt-PT for every month name and number format in this class, whatever the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");
}
