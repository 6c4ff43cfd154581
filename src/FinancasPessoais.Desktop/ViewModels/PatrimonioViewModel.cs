/*
 * Loads net-worth data from the balance service, trims its monthly rows to the last MesesSelected
 * months, and feeds three outputs from that window: a newest-first table, a summary of the latest
 * net value against the previous month, and a chronological three-line chart. SelectMesesAsync
 * changes the window and reloads through SafeRefreshAsync, which swallows errors. LoadAsync can
 * also be called directly, and then its errors propagate.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// VM da página Património.
/// Totais de Ativos, Passivos e Líquido, com gráfico de linha
/// e tabela detalhada por mês. A janela mostrada são os últimos
/// <see cref="MesesSelected"/> meses (6/12/18/24/36).
/// </summary>
public partial class PatrimonioViewModel : ObservableObject
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    private readonly IBalanceService _balanceService;

    public PatrimonioViewModel(IBalanceService balanceService)
    {
        _balanceService = balanceService;
    }

    [ObservableProperty] private decimal _ativos;
    [ObservableProperty] private decimal _passivos;
    [ObservableProperty] private decimal _liquido;

    /// <summary>Resumo: últimos valores + delta face ao mês/ponto anterior.</summary>
    [ObservableProperty] private decimal _actual;
    [ObservableProperty] private decimal _anterior;
    [ObservableProperty] private decimal _delta;

    /// <summary>
    /// The default window is 12 months. SelectMesesAsync changes it and reloads.
    /// </summary>
    [ObservableProperty] private int _mesesSelected = 12;
    public int[] MesesOpcoes { get; } = new int[] { 6, 12, 18, 24, 36 };

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private DateTime? _ultimaAtualizacao;

    public ObservableCollection<PatrimonioRow> Linhas { get; } = new();

    /// <summary>Gráfico em linha com Ativos / Passivos / Líquido por mês.</summary>
    [ObservableProperty] private ISeries[] _series = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _xAxes = [new Axis()];
    [ObservableProperty] private Axis[] _yAxes = [new Axis()];

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var hoje = DateOnly.FromDateTime(DateTime.Today);
            // The snapshot is trimmed to its last MesesSelected rows. For example, 30 rows with 12
            // selected keep the final 12; with fewer rows than selected, all rows are kept.
            var snapshot = await _balanceService.GetPatrimonioAsync(hoje);
            // Janela: as últimas MesesSelected linhas (fim de mês) do snapshot.
            snapshot = snapshot with { Linhas = snapshot.Linhas.TakeLast(MesesSelected).ToList() };

            // These headline totals come from the snapshot itself, not from the trimmed rows, so
            // changing the window does not alter them.
            Ativos    = snapshot.Ativos;
            Passivos  = snapshot.Passivos;
            Liquido   = snapshot.Liquido;

            Linhas.Clear();
            // Tabela mostra o mais recente em cima; o gráfico desenha no ordem cronológica.
            foreach (var l in snapshot.Linhas.Reverse()) Linhas.Add(l);

            // Resumo
            if (snapshot.Linhas.Count > 0)
            {
                // Worked example: if the last two rows have Liquido 10 000 and 10 500, then Actual
                // is 10 500, Anterior 10 000 and Delta 500. With a single row, Anterior and Delta
                // are 0. With no rows, all three are 0.
                var ultima = snapshot.Linhas[^1];
                Actual = ultima.Liquido;
                if (snapshot.Linhas.Count > 1)
                {
                    var penultima = snapshot.Linhas[^2];
                    Anterior = penultima.Liquido;
                    Delta    = Actual - Anterior;
                }
                else
                {
                    Anterior = 0m;
                    Delta    = 0m;
                }
            }
            else
            {
                Actual   = 0m;
                Anterior = 0m;
                Delta    = 0m;
            }

            // HasData is taken from the snapshot rather than from the row count of the window.
            HasData = snapshot.HasData;
            UltimaAtualizacao = DateTime.Now;
            // The chart is built from the trimmed window in snapshot order, which is the reverse
            // of the table.
            BuildChart(snapshot);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Errors are written only to debug output, so a failed reload leaves the previous data shown.
    /// IsBusy is still reset by the finally block in LoadAsync.
    /// </summary>
    private async Task SafeRefreshAsync()
    {
        try { await LoadAsync(); } catch (Exception ex) {
            Debug.WriteLine($"[Patrimonio] SafeRefreshAsync: {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task SelectMesesAsync(int meses)
    {
        // Picking the value already selected returns early without reloading.
        if (MesesSelected == meses) return;
        // This must be set before the reload, because LoadAsync reads MesesSelected to cut the
        // window.
        MesesSelected = meses;
        await SafeRefreshAsync();
    }

    private void BuildChart(PatrimonioSnapshot snapshot)
    {
        var labels = snapshot.Linhas.Select(l => l.FimMes.ToString("MMM yy", Pt)).ToArray();

        // The series order is Ativos, Passivos, then net worth, which gets a larger marker. All
        // three share the same smoothing and the same x labels.
        Series = new ISeries[]
        {
            new LineSeries<double>
            {
                Name = "Ativos",
                Values = snapshot.Linhas.Select(l => (double)l.Ativos).ToArray(),
                GeometrySize = 4,
                LineSmoothness = 0.4
            },
            new LineSeries<double>
            {
                Name = "Passivos",
                Values = snapshot.Linhas.Select(l => (double)l.Passivos).ToArray(),
                GeometrySize = 4,
                LineSmoothness = 0.4
            },
            new LineSeries<double>
            {
                Name = "Património líquido",
                Values = snapshot.Linhas.Select(l => (double)l.Liquido).ToArray(),
                GeometrySize = 5,
                LineSmoothness = 0.4
            }
        };

        XAxes = new Axis[]
        {
            new Axis
            {
                Labels = labels,
                LabelsRotation = -30,
                TextSize = 11
            }
        };

        YAxes = new Axis[]
        {
            new Axis
            {
                // Y-axis values are shown rounded to whole units with pt-PT grouping.
                Labeler = v => v.ToString("N0", Pt),
                TextSize = 11
            }
        };
    }
}
