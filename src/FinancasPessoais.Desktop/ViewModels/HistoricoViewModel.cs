/*
 * Loads the month-end balance history from the balance service. It fills a newest-first table, a
 * line chart with one series per account plus a total, and the list of accounts the view uses for
 * its columns. ExportarCsvAsync writes the table that was last loaded to a file, through a save
 * dialog the view supplies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Histórico: o saldo de cada conta no fim de cada mês, em gráfico de linhas e em tabela
/// (uma coluna por conta, reconstruída pela view quando <see cref="Contas"/> muda).
/// </summary>
public partial class HistoricoViewModel : ObservableObject
{
    /// <summary>
    /// A fixed pt-PT culture makes month labels and amounts format the same whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    private readonly IBalanceService _balanceService;

    public HistoricoViewModel(IBalanceService balanceService)
    {
        _balanceService = balanceService;
    }

    /// <summary>
    /// The order of Contas matters: account i is read from SaldosPorConta[i] of every row, so each
    /// row must hold at least as many balances as there are accounts.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Account> _contas = [];
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _temDados;
    [ObservableProperty] private DateTime? _ultimaAtualizacao;

    public ObservableCollection<HistoricoRow> Linhas { get; } = new();

    [ObservableProperty] private ISeries[] _series = [];
    [ObservableProperty] private Axis[] _xAxes = [new Axis()];
    [ObservableProperty] private Axis[] _yAxes = [new Axis()];

    /// <summary>Diálogo "Guardar como…" da view (recebe o nome sugerido).</summary>
    public Func<string, Task<string?>>? PickSaveFileAsync { get; set; }

    [RelayCommand]
    public async Task AtualizarAsync()
    {
        IsBusy = true;
        try
        {
            var snapshot = await _balanceService.GetHistoricoAsync(DateOnly.FromDateTime(DateTime.Today));
            Contas = snapshot.Contas;

            Linhas.Clear();
            // The table shows the rows in reverse snapshot order. The labels and series below use
            // the snapshot order, so each label lines up with the same position in every series.
            foreach (var l in snapshot.Linhas.Reverse()) Linhas.Add(l);

            var labels = snapshot.Linhas.Select(l => l.FimMes.ToString("MMM yy", Pt)).ToArray();
            // There is one series per account plus a final Total series with a slightly larger
            // marker, so 3 accounts give 4 series.
            Series = snapshot.Contas
                .Select((c, i) => (ISeries)new LineSeries<double>
                {
                    Name = c.Nome,
                    Values = snapshot.Linhas.Select(l => (double)l.SaldosPorConta[i]).ToArray(),
                    GeometrySize = 4,
                })
                .Append(new LineSeries<double>
                {
                    Name = "Total",
                    Values = snapshot.Linhas.Select(l => (double)l.Total).ToArray(),
                    GeometrySize = 5,
                })
                .ToArray();
            XAxes = [new Axis { Labels = labels, LabelsRotation = -30, TextSize = 11 }];
            YAxes = [new Axis { Labeler = v => v.ToString("N0", Pt), TextSize = 11 }];

            // Both accounts and months are needed. With accounts but no month rows, the chart and
            // table stay empty.
            TemDados = snapshot.Contas.Count > 0 && snapshot.Linhas.Count > 0;
            UltimaAtualizacao = DateTime.Now;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportarCsvAsync()
    {
        // Without a picker from the view the command does nothing. A null or empty path means the
        // user cancelled.
        if (PickSaveFileAsync is null) return;
        var path = await PickSaveFileAsync($"historico-{DateTime.Today:yyyy-MM-dd}.csv");
        if (string.IsNullOrEmpty(path)) return;

        // The export uses the Linhas already loaded, newest first. The columns are "Fim do mês",
        // one column per account, then "Total". Dates are ISO and amounts are pt-PT with 2
        // decimals. Before any refresh, the file has only the two header columns.
        await ReportExporter.ExportCsvAsync(new ReportTable
        {
            Title = "Histórico de saldos",
            Columns = Contas.Select(c => c.Nome).Prepend("Fim do mês").Append("Total").ToList(),
            Rows = Linhas.Select(l => (IReadOnlyList<string>)l.SaldosPorConta.Select(v => v.ToString("N2", Pt))
                    .Prepend(l.FimMes.ToString("yyyy-MM-dd")).Append(l.Total.ToString("N2", Pt)).ToList())
                .ToList(),
        }, path);
    }
}
