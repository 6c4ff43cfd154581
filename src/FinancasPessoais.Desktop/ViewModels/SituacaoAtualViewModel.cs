/*
 * Loads the balance service's snapshot for today and copies it into bindable state: groups per
 * account type, the overall total and the month's total change. Nothing is populated until
 * LoadAsync runs, so until then Grupos is empty and HasData is false. Opening an account's
 * movements is delegated to a hook that the shell assigns.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Situação Atual: quanto dinheiro existe agora em cada tipo de conta.
/// </summary>
public partial class SituacaoAtualViewModel : ObservableObject
{
    private readonly IBalanceService _balanceService;

    [ObservableProperty] private decimal _total;
    /// <summary>
    /// Because TemVariacao is derived from this value, its change notification is raised too; it is
    /// false only when the change is exactly zero.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemVariacao))]
    private decimal _variacaoMes;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private DateTime? _ultimaAtualizacao;
    [ObservableProperty] private bool _hasData;

    public bool TemVariacao => VariacaoMes != 0;

    public ObservableCollection<AccountTypeBalance> Grupos { get; } = [];

    /// <summary>Abre as Movimentações focado numa conta (gancho do shell).</summary>
    public Action<int>? OpenAccountMovements { get; set; }

    /// <summary>
    /// If no hook is assigned, the request is ignored.
    /// </summary>
    public void RequestOpenAccount(int accountId) => OpenAccountMovements?.Invoke(accountId);

    public SituacaoAtualViewModel(IBalanceService balanceService)
    {
        _balanceService = balanceService;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var snapshot = await _balanceService.GetSituacaoAtualAsync(DateOnly.FromDateTime(DateTime.Today));

            // The get-only collection is cleared and refilled in place, so bindings keep the same
            // instance.
            Grupos.Clear();
            foreach (var g in snapshot.Grupos) Grupos.Add(g);

            Total = snapshot.Total;
            VariacaoMes = snapshot.VariacaoMesTotal;
            UltimaAtualizacao = DateTime.Now;
            // HasData depends only on the groups, so a snapshot with no groups leaves it false
            // whatever Total holds.
            HasData = Grupos.Count > 0;
        }
        finally
        {
            // IsBusy is reset even when the service throws, and the exception still propagates to
            // the caller.
            IsBusy = false;
        }
    }
}
