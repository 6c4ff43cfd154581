using System;
using System.Collections.ObjectModel;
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
/// e tabela detalhada por mês.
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

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private DateTime? _ultimaAtualizacao;

    public ObservableCollection<PatrimonioRow> Linhas { get; } = new();

    /// <summary>Gráfico em linha com Ativos / Passivos / Líquido por mês.</summary>
    [ObservableProperty] private ISeries[] _series = System.Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _xAxes = System.Array.Empty<Axis>();
    [ObservableProperty] private Axis[] _yAxes = System.Array.Empty<Axis>();

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var hoje = DateOnly.FromDateTime(DateTime.Today);
            var snapshot = await _balanceService.GetPatrimonioAsync(hoje);

            Ativos    = snapshot.Ativos;
            Passivos  = snapshot.Passivos;
            Liquido   = snapshot.Liquido;

            Linhas.Clear();
            // Tabela mostra o mais recente em cima; o gráfico desenha no ordem cronológica.
            foreach (var l in snapshot.Linhas.Reverse()) Linhas.Add(l);

            HasData = snapshot.HasData;
            UltimaAtualizacao = DateTime.Now;
            BuildChart(snapshot);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BuildChart(PatrimonioSnapshot snapshot)
    {
        var labels = snapshot.Linhas.Select(l => l.FimMes.ToString("MMM yy", Pt)).ToArray();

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
                Labeler = v => v.ToString("N0", Pt),
                TextSize = 11
            }
        };
    }
}
