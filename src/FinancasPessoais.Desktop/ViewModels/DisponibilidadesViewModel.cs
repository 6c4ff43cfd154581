/*
 * Loads a snapshot of the current month's income and expenses from the balance service and copies
 * it into bindable collections and totals for the view. LoadAsync is the only method that fills
 * this state, so until it runs the lists are empty and every total is zero. IsBusy covers the
 * whole load and is reset in the finally block even when the service throws.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// "Estado atual" do mês vigente: receitas e despesas lançadas + as
/// recorrentes, com os respetivos totais, saldos e líquido.
/// </summary>
public partial class DisponibilidadesViewModel : ObservableObject
{
    private readonly IBalanceService _balanceService;

    public ObservableCollection<CategoriaResumo> Receitas { get; } = new();
    public ObservableCollection<CategoriaResumo> Despesas { get; } = new();

    [ObservableProperty]
    private decimal _totalReceitasLancadas;

    [ObservableProperty]
    private decimal _totalReceitasRecorrentes;

    [ObservableProperty]
    private decimal _totalReceitas;

    [ObservableProperty]
    private decimal _totalDespesasLancadas;

    [ObservableProperty]
    private decimal _totalDespesasRecorrentes;

    [ObservableProperty]
    private decimal _totalDespesas;

    [ObservableProperty]
    private decimal _saldoLancado;

    [ObservableProperty]
    private decimal _saldoRecorrente;

    [ObservableProperty]
    private decimal _liquido;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private DateTime? _ultimaAtualizacao;

    [ObservableProperty]
    private bool _temReceitas;

    [ObservableProperty]
    private bool _temDespesas;

    [ObservableProperty]
    private string _mesLabel = string.Empty;

    public DisponibilidadesViewModel(IBalanceService balanceService)
    {
        _balanceService = balanceService;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;

        try
        {
            // Today's local date is passed to the service, and MesLabel below uses the month and
            // year of the same value.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // If this call throws, nothing below runs, so the lists, totals and UltimaAtualizacao
            // keep their previous values.
            var snap = await _balanceService.GetDisponibilidadesAsync(today);

            // The collections are get-only and bound by the view, so they are cleared and refilled
            // in place instead of being replaced.
            Receitas.Clear();
            foreach (var c in snap.Receitas)
                Receitas.Add(c);

            Despesas.Clear();
            foreach (var c in snap.Despesas)
                Despesas.Add(c);

            TotalReceitasLancadas = snap.TotalReceitasLancadas;
            TotalReceitasRecorrentes = snap.TotalReceitasRecorrentes;
            TotalReceitas = snap.TotalReceitas;
            TotalDespesasLancadas = snap.TotalDespesasLancadas;
            TotalDespesasRecorrentes = snap.TotalDespesasRecorrentes;
            TotalDespesas = snap.TotalDespesas;
            SaldoLancado = snap.SaldoLancado;
            SaldoRecorrente = snap.SaldoRecorrente;
            Liquido = snap.Liquido;

            // Derived from the refilled collections, so the flags always match the snapshot just
            // copied.
            TemReceitas = Receitas.Count > 0;
            TemDespesas = Despesas.Count > 0;

            UltimaAtualizacao = DateTime.Now;

            var mes = CultureInfo.GetCultureInfo("pt-PT").DateTimeFormat.GetMonthName(today.Month);
            // pt-PT month names are lowercase, so the first letter is capitalised; for example
            // "março" becomes "Março", followed by a space and the year.
            MesLabel = char.ToUpperInvariant(mes[0]) + mes[1..] + " " + today.Year;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
