using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Estado do ecrã de Capital — equity mensal (activos - passivos).
/// </summary>
public partial class PatrimonioViewModel : ObservableObject
{
    private readonly IAccountService _accountService;
    private readonly IPurchaseCardService _cardService;
    private readonly IPatrimonioService _service;
    private readonly CartoesSelectionStore _cartoesStore;

    // === Series LiveCharts ===
    [ObservableProperty] private ISeries[] _series = [];
    [ObservableProperty] private Axis[] _xAxes = [];
    [ObservableProperty] private Axis[] _yAxes = [];
    private ObservableCollection<PatrimonioRow> _linhas = new();
    [ObservableProperty] private int _mesesSelected = 12;
    [ObservableProperty] private bool _isLoading;

    /// <summary>Resumo: últimos valores + delta face ao mês/ponto anterior.</summary>
    [ObservableProperty] private decimal _actual;
    [ObservableProperty] private decimal _anterior;
    [ObservableProperty] private decimal _delta;
    [ObservableProperty] private bool _hasData;

    public PatrimonioViewModel(
        IAccountService accountService,
        IPurchaseCardService cardService,
        IPatrimonioService service,
        CartoesSelectionStore? cartoesStore = null)
    {
        _accountService = accountService;
        _cardService    = cardService;
        _service        = service;
        _cartoesStore   = cartoesStore ?? new CartoesSelectionStore();
        _cartoesStore.SelectionChanged += (_, _) => _ = SafeRefreshAsync();
    }

    public ObservableCollection<PatrimonioRow> Linhas
    {
        get => _linhas;
        private set => SetProperty(ref _linhas, value);
    }

    public string Titulo => "Capital";
    public int[] MesesOpcoes { get; } = new int[] { 6, 12, 18, 24, 36 };

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var accounts  = await _accountService.ListActiveAsync();
            var cards     = await _cardService.ListActiveAsync();
            var incluidas = _cartoesStore.GetIncluidasOuNull();

            var hoje = DateOnly.FromDateTime(DateTime.UtcNow);
            var fim  = new DateOnly(hoje.Year, hoje.Month, 1).AddMonths(1).AddDays(-1);
            var inicio = fim.AddMonths(-MesesSelected + 1);
            var inicioMesAlvo = new DateOnly(inicio.Year, inicio.Month, 1);
            var cutoff = LayoutCutoff.Compute(DateTimeOffset.UtcNow);

            var opcoesPatrimonio = new PatrimonioOptions(
                IncludeCreditCards: true,
                CreditCardIds: incluidas,
                IncludeArchivedCardsWithHistory: true);
            var data = await _service.GetResumoPeriodoAsync(
                accounts, cards, opcoesPatrimonio, cutoff, inicioMesAlvo, fim);

            var linhas = new ObservableCollection<PatrimonioRow>();
            foreach (var ponto in data.Pontos)
            {
                linhas.Add(new PatrimonioRow
                {
                    FimMes   = ponto.FimMes,
                    Ativos   = ponto.Ativos,
                    Passivos = ponto.Passivos,
                });
            }

            // Inverte para ordem cronológica ascendente (eixo X)
            var ordenadas = linhas.Count > 0 ? Reverse(linhas) : linhas;

            Linhas = ordenadas;
            BuildSeries();

            // Resumo
            if (ordenadas.Count > 0)
            {
                var ultima = ordenadas[^1];
                Actual = ultima.Liquido;
                if (ordenadas.Count > 1)
                {
                    var penultima = ordenadas[^2];
                    Anterior = penultima.Liquido;
                    Delta    = Actual - Anterior;
                }
                else
                {
                    Anterior = 0m;
                    Delta    = 0m;
                }
                HasData = true;
            }
            else
            {
                Actual   = 0m;
                Anterior = 0m;
                Delta    = 0m;
                HasData  = false;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Patrimonio] erro: {ex.Message}");
            HasData = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task SafeRefreshAsync()
    {
        try { await RefreshAsync(); } catch (Exception ex) {
            Debug.WriteLine($"[Patrimonio] SafeRefreshAsync: {ex.Message}");
        }
    }

    /// <summary>Reverte uma coleção observável.</summary>
    private static ObservableCollection<PatrimonioRow> Reverse(ObservableCollection<PatrimonioRow> src)
    {
        var arr = new PatrimonioRow[src.Count];
        src.CopyTo(arr, 0);
        var rev = new ObservableCollection<PatrimonioRow>();
        for (int i = arr.Length - 1; i >= 0; i--) rev.Add(arr[i]);
        return rev;
    }

    private void BuildSeries()
    {
        if (Linhas.Count == 0)
        {
            Series = [];
            XAxes  = [];
            YAxes  = [];
            return;
        }

        var points = new ObservableCollection<ObservablePoint>();
        for (int i = 0; i < Linhas.Count; i++)
        {
            points.Add(new ObservablePoint(i, (double)Linhas[i].Liquido));
        }

        Series = new ISeries[]
        {
            new LineSeries<ObservablePoint>
            {
                Values              = points,
                Name                = "Capital",
                Stroke              = new SolidColorPaint(SKColor.Parse(ChartPaletteKeys.ExpenseLine)),
                Fill                = new SolidColorPaint(SKColor.Parse(ChartPaletteKeys.ExpenseFill)),
                GeometryFill        = new SolidColorPaint(SKColor.Parse(ChartPaletteKeys.ExpenseLine)),
                GeometryStroke      = new SolidColorPaint(SKColor.Parse(ChartPaletteKeys.Text)),
                GeometrySize        = 4,
                LineSmoothness      = 0.4,
                ScalesYAt           = 0,
                DataPadding         = new LiveChartsCore.Drawing.LvcPoint(0, 0),
                EasingFunction      = EasingFunctions.OutBack
            }
        };

        XAxes = new Axis[]
        {
            new Axis
            {
                Labels = Linhas.Select(l => l.FimMes.ToString("MMM", CultureInfo.GetCultureInfo("pt-PT"))).ToArray(),
                LabelsPaint = new SolidColorPaint(SKColor.Parse(ChartPaletteKeys.TextMuted)),
                TextSize = 11,
                ForceStepToMin = true,
                MinStep = 1,
            }
        };

        YAxes = new Axis[]
        {
            new Axis
            {
                MinLimit = null,
                MaxLimit = null,
                LabelsPaint = new SolidColorPaint(SKColor.Parse(ChartPaletteKeys.TextMuted)),
                TextSize = 11,
                Name = "€",
                NameTextSize = 10,
                NamePaint = new SolidColorPaint(SKColor.Parse(ChartPaletteKeys.TextMuted)),
                Position = LiveChartsCore.Measure.AxisPosition.Start,
            }
        };
    }

    [RelayCommand]
    public async Task SelectMesesAsync(int meses)
    {
        if (MesesSelected == meses) return;
        MesesSelected = meses;
        await SafeRefreshAsync();
    }
}
