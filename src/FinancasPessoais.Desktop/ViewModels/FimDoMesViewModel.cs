/*
 * Loads today's end-of-month balance forecast from the balance service and exposes it as bindable
 * totals plus a collection of per-account-type groups. LoadAsync is the only method that fills
 * this state. The view reads IsBusy, HasData and UltimaAtualizacao to show progress, an empty
 * state and the time of the last refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Fim do mês: o saldo previsto de cada conta no último dia do mês, com o efeito das
/// recorrências ainda pendentes.
/// </summary>
public partial class FimDoMesViewModel : ObservableObject
{
    private readonly IBalanceService _balanceService;

    [ObservableProperty] private decimal _totalAtual;
    [ObservableProperty] private decimal _totalFimMes;
    [ObservableProperty] private decimal _totalEfeitoReceitas;
    [ObservableProperty] private decimal _totalEfeitoDespesas;
    [ObservableProperty] private DateOnly _fimMes;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private DateTime? _ultimaAtualizacao;
    [ObservableProperty] private bool _hasData;

    public ObservableCollection<AccountTypeForecast> Grupos { get; } = [];

    public FimDoMesViewModel(IBalanceService balanceService)
    {
        _balanceService = balanceService;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        // IsBusy is cleared in finally, so a failing service call still ends the busy state. The
        // exception still reaches the caller, and the previous values stay on screen.
        try
        {
            var snapshot = await _balanceService.GetFimDoMesAsync(DateOnly.FromDateTime(DateTime.Today));

            // The existing collection is cleared and refilled rather than replaced, because Grupos
            // has no setter and the bindings hold this instance.
            Grupos.Clear();
            foreach (var g in snapshot.Grupos) Grupos.Add(g);

            TotalAtual = snapshot.TotalAtual;
            TotalFimMes = snapshot.TotalFimMes;
            TotalEfeitoReceitas = snapshot.TotalEfeitoReceitas;
            TotalEfeitoDespesas = snapshot.TotalEfeitoDespesas;
            FimMes = snapshot.FimMes;
            UltimaAtualizacao = DateTime.Now;
            // HasData depends only on whether any group came back, not on the totals.
            HasData = Grupos.Count > 0;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
