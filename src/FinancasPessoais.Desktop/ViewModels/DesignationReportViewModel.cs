using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// View-model do relatório "Despesas/Receitas por designação": seleciona
/// tipo (Despesa/Receita) + intervalo, agrega via <see cref="IReportService"/>
/// e expõe (1) lista de linhas para o DataGrid e (2) série pie do LiveCharts
/// 2 para o gráfico do mesmo dataset.
/// </summary>
public partial class DesignationReportViewModel : ReportViewModelBase
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    private readonly IReportService _reports;

    public DesignationReportViewModel(IReportService reports)
    {
        _reports = reports;
    }

    public ReportTipoOption[] Tipos => ReportTipoOption.All;

    [ObservableProperty]
    private ReportTipoOption _selectedTipo = ReportTipoOption.Despesa;

    [ObservableProperty]
    private DateTimeOffset _de = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

    [ObservableProperty]
    private DateTimeOffset _ate = DateTimeOffset.Now;

    [ObservableProperty]
    private decimal _total;

    public ObservableCollection<DesignationReportRow> Linhas { get; } = new();

    [ObservableProperty]
    private ISeries[] _series = Array.Empty<ISeries>();

    /// <summary>
    /// Preenchido por <see cref="RunAsync"/> com o último intervalo pedido —
    /// usado no drill-down do painel de detalhe: lançamentos concretos de
    /// uma designação para o mesmo período/tipo.
    /// </summary>
    private DateOnly _lastDe;
    private DateOnly _lastAte;
    private ReportTipoOption _lastTipo = ReportTipoOption.Despesa;

    /// <summary>
    /// O painel de detalhe é UI — injetado pela view para o view-model o
    /// poder abrir no drill-down.
    /// </summary>
    public Func<string, string, IReadOnlyList<MovementDetailLine>, Task>? ShowDetailAsync { get; set; }

    [RelayCommand]
    private async Task RunAsync()
    {
        IsBusy = true;
        try
        {
            var de = DateOnly.FromDateTime(De.LocalDateTime);
            var ate = DateOnly.FromDateTime(Ate.LocalDateTime);
            var report = await _reports.GetDesignationBreakdownAsync(de, ate, SelectedTipo.Tipo);

            _lastDe = de;
            _lastAte = ate;
            _lastTipo = SelectedTipo;

            Linhas.Clear();
            foreach (var row in report.Linhas) Linhas.Add(row);
            Total = report.Total;

            Series = report.Linhas
                .Select(row => (ISeries)new PieSeries<double>
                {
                    Name = row.Designacao,
                    Values = [(double)row.Valor],
                })
                .ToArray();

            Table = BuildTable(report, de, ate);
            HasData = report.Linhas.Count > 0;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Abre o painel de detalhe com os movimentos da designação no período do
    /// relatório.
    /// </summary>
    [RelayCommand]
    private async Task DrillDownAsync(DesignationReportRow? row)
    {
        if (row is null || ShowDetailAsync is null) return;

        IsBusy = true;
        try
        {
            var items = await _reports.GetDesignationMovementsAsync(
                _lastDe, _lastAte, _lastTipo.Tipo, row.Designacao);
            string subtitle = $"{_lastTipo.Display} · {_lastDe:dd/MM/yyyy} a {_lastAte:dd/MM/yyyy}";
            await ShowDetailAsync(row.Designacao, subtitle, items);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private ReportTable BuildTable(DesignationReport report, DateOnly de, DateOnly ate)
    {
        var rows = report.Linhas
            .Select(r => (IReadOnlyList<string>)new[] { r.Designacao, r.Valor.ToString("N2", Pt), r.Percentagem.ToString("N1", Pt) })
            .ToList();
        return new ReportTable
        {
            Title = $"{SelectedTipo.Display} por designação",
            Subtitle = $"Período: {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}",
            Columns = ["Designação", "Valor", "%"],
            Rows = rows,
            TotalsRow = ["Total", report.Total.ToString("N2", Pt), "100,0"],
            NumericColumns = [1, 2],
        };
    }

    protected override string FileBaseName => _lastTipo.Tipo == TipoMovimento.Saida
        ? "despesas-designacao"
        : "receitas-designacao";
}
