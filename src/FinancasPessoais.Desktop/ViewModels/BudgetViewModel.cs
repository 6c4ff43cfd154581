/*
 * Loads one month's budget status from IBudgetService into editable expense and income rows, plus
 * the expense totals. Each BudgetRow keeps its loaded actual amount fixed and recomputes its
 * percentage, remainder and overspend flag whenever its planned amount is edited. Saving sends
 * every planned amount, keyed by category id, in one call. It then reloads so rows and totals
 * match stored data, and confirms through the optional AlertAsync callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

public partial class BudgetRow : ObservableObject
{
    public int CategoryId { get; init; }
    public string Nome { get; init; } = string.Empty;
    public bool IsDespesa { get; init; }
    public decimal Realizado { get; init; }

    /// <summary>
    /// Only Orcamento changes after construction, so these notifications keep the derived figures
    /// current.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(Percent), nameof(PercentClamped),
        nameof(Restante), nameof(AlertaExcesso))]
    [ObservableProperty]
    private decimal _orcamento;

    /// <summary>
    /// A zero or negative plan yields 0 instead of dividing by zero. With Realizado 150 and
    /// Orcamento 100 this gives 150, PercentClamped 100 and Restante -50.
    /// </summary>
    public double Percent => Orcamento > 0 ? (double)(Realizado / Orcamento) * 100d : 0d;
    public double PercentClamped => Math.Min(Percent, 100d);
    public decimal Restante => Orcamento - Realizado;
    /// <summary>
    /// Income rows never raise the overspend alert, and neither does a category without a positive
    /// plan.
    /// </summary>
    public bool AlertaExcesso => IsDespesa && Orcamento > 0 && Realizado > Orcamento;
}

public partial class BudgetViewModel : ObservableObject
{
    private readonly IBudgetService _budget;

    [ObservableProperty]
    private DateTimeOffset _mes = DateTimeOffset.Now;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private decimal _totalOrcamentoDespesas;

    [ObservableProperty]
    private decimal _totalRealizadoDespesas;

    public Func<string, Task>? AlertAsync { get; set; }

    public ObservableCollection<BudgetRow> Despesas { get; } = new();
    public ObservableCollection<BudgetRow> Receitas { get; } = new();

    public BudgetViewModel(IBudgetService budget) => _budget = budget;

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var mes = DateOnly.FromDateTime(Mes.LocalDateTime);
            var status = await _budget.GetStatusAsync(mes);
            Fill(Despesas, status.Despesas, isDespesa: true);
            Fill(Receitas, status.Receitas, isDespesa: false);
            TotalOrcamentoDespesas = status.TotalOrcamentoDespesas;
            TotalRealizadoDespesas = status.TotalRealizadoDespesas;
        }
        finally
        {
            // This is reset in finally so the busy state clears even when the service call throws.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var orcamentos = new Dictionary<int, decimal>();
        foreach (var row in Despesas)
            orcamentos[row.CategoryId] = row.Orcamento;
        // The dictionary is keyed by category id, so an id present in both lists keeps the income
        // row's value, which is written last.
        foreach (var row in Receitas)
            orcamentos[row.CategoryId] = row.Orcamento;

        await _budget.SetBudgetsAsync(orcamentos);
        await LoadAsync();
        if (AlertAsync is not null) await AlertAsync("Orçamentos guardados.");
    }

    private static void Fill(ObservableCollection<BudgetRow> target,
        IReadOnlyList<BudgetItem> items, bool isDespesa)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(new BudgetRow
            {
                CategoryId = item.Category.Id,
                Nome = item.Category.Nome,
                IsDespesa = isDespesa,
                Realizado = item.Realizado,
                Orcamento = item.Orcamento,
            });
        }
    }
}
