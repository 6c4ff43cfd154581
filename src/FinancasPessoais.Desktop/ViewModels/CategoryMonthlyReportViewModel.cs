/*
 * Builds a month-by-category comparison for one movement type. RunAsync turns the De/Ate pickers
 * into local dates, asks IReportService for the monthly breakdown, and remembers the parameters it
 * used. It then fills Meses, Linhas and the exportable Table, and sets HasData. DrillDownAsync
 * uses those remembered parameters, not the current pickers, to fetch one category's movements and
 * passes them to the ShowDetailAsync callback set by the UI. Until the first RunAsync, the
 * remembered dates hold DateOnly's default value. Both commands raise IsBusy and clear it in
 * finally.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>Comparação mensal por categoria (uma coluna por mês do intervalo).</summary>
public partial class CategoryMonthlyReportViewModel : ReportViewModelBase
{
    private readonly IReportService _reports;

    public ObservableCollection<CategoryMonthlyRow> Linhas { get; } = new();

    [ObservableProperty] private ReportTipoOption _selectedTipo = ReportTipoOption.Despesa;
    /// <summary>
    /// Default start is day 1 of the current month moved back 11 months, so the range spans the
    /// current month plus the 11 before it; for example, any day in month 6 gives day 1 of month 7
    /// of the previous year.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _de = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11));
    [ObservableProperty] private DateTimeOffset _ate = DateTimeOffset.Now;
    [ObservableProperty] private IReadOnlyList<DateOnly> _meses = Array.Empty<DateOnly>();

    /// <summary>Parâmetros do último Executar, para o drill-down reutilizar o mesmo intervalo/tipo.</summary>
    private DateOnly _lastDe, _lastAte;
    private ReportTipoOption _lastTipo = ReportTipoOption.Despesa;

    public ReportTipoOption[] Tipos => ReportTipoOption.All;

    /// <summary>Drill-down: (categoria, período, movimentos). Configurado pela camada de UI.</summary>
    public Func<string, string, IReadOnlyList<MovementDetailLine>, Task>? ShowDetailAsync { get; set; }

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    public CategoryMonthlyReportViewModel(IReportService reports) => _reports = reports;

    [RelayCommand]
    private async Task RunAsync()
    {
        IsBusy = true;
        try
        {
            // LocalDateTime is used so the date is the one the user picked in local time, not the
            // UTC calendar day.
            var de = DateOnly.FromDateTime(De.LocalDateTime);
            var ate = DateOnly.FromDateTime(Ate.LocalDateTime);
            var report = await _reports.GetCategoryMonthlyAsync(de, ate, SelectedTipo.Tipo);

            // Stored only after the service call returns, so a failing query keeps the previous
            // drill-down parameters.
            _lastDe = de; _lastAte = ate; _lastTipo = SelectedTipo;

            Meses = report.Meses;
            Linhas.Clear();
            foreach (var l in report.Linhas) Linhas.Add(l);
            Table = BuildTable(report);
            HasData = report.Linhas.Count > 0;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DrillDownAsync(CategoryMonthlyRow? row)
    {
        if (row is null || ShowDetailAsync is null) return;
        IsBusy = true;
        try
        {
            // Passing null twice means no designation filter and no subcategory, so the drill-down
            // covers the whole category over the full last range, not one month.
            var detalhe = await _reports.GetCategoryMovementsAsync(_lastDe, _lastAte, _lastTipo.Tipo, row.Categoria, null, null);
            var title = $"{_lastTipo.Display} · {_lastDe:dd/MM/yyyy} a {_lastAte:dd/MM/yyyy}";
            await ShowDetailAsync(row.Categoria, title, detalhe);
        }
        finally { IsBusy = false; }
    }

    private ReportTable BuildTable(CategoryMonthlyReport report)
    {
        var header = new List<string> { "Categoria" };
        // Month headers use the pt-PT abbreviated month name and a two-digit year, one per entry
        // in Meses and in the same order.
        header.AddRange(report.Meses.Select(m => m.ToString("MMM yy", Pt)));
        header.Add("Total");

        var rows = report.Linhas.Select(r =>
        {
            var line = new List<string> { r.Categoria };
            line.AddRange(r.ValoresPorMes.Select(v => v.ToString("N2", Pt)));
            line.Add(r.Total.ToString("N2", Pt));
            return (IReadOnlyList<string>)line;
        }).ToList();

        // For each month index i, adds ValoresPorMes[i] across all rows, so every row must have at
        // least as many values as Meses; with no rows each sum is 0. The grand total adds the
        // month sums rather than the row totals.
        var sums = report.Meses.Select((_, i) => report.Linhas.Sum(r => r.ValoresPorMes[i])).ToList();
        var grandTotal = sums.Sum();
        var totalRow = new List<string> { "Total" };
        totalRow.AddRange(sums.Select(v => v.ToString("N2", Pt)));
        totalRow.Add(grandTotal.ToString("N2", Pt));

        return new ReportTable
        {
            Title = SelectedTipo.Display + " por categoria (mensal)",
            Subtitle = $"Período: {report.Meses.FirstOrDefault():MM/yyyy} a {report.Meses.LastOrDefault():MM/yyyy}",
            Columns = header,
            Rows = rows,
            TotalsRow = totalRow,
            // Colunas a partir da 1 — todas as colunas de mês + Total.
            NumericColumns = Enumerable.Range(1, header.Count - 1).ToList(),
        };
    }

    protected override string FileBaseName => "comparacao-categoria";
}
