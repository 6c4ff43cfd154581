/*
 * Connects the income/expense report view model to this control's windowing by assigning three
 * callbacks when the view model becomes the DataContext, so it can open a save-file picker, an
 * alert or a movement-detail dialog. Double-tapping a grid row sends the selected row to the view
 * model's drill-down command. Each callback first finds the owning Window and does nothing, or
 * returns null, if there is none.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class IncomeExpenseReportView : UserControl
{
    public IncomeExpenseReportView()
    {
        InitializeComponent();
        // The callbacks are reassigned whenever the DataContext changes, so a replacement view
        // model also receives them.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is IncomeExpenseReportViewModel vm)
        {
            vm.PickSaveFileAsync = PickSaveAsync;
            vm.AlertAsync = AlertAsync;
            vm.ShowDetailAsync = ShowDetailAsync;
        }
    }

    private void OnLinhaDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double tap is ignored unless a row is selected and the DataContext is the report view
        // model.
        if (DataContext is IncomeExpenseReportViewModel vm &&
            LinhasGrid.SelectedItem is IncomeExpenseRow row)
        {
            vm.DrillDownCommand.Execute(row);
        }
    }

    private async Task ShowDetailAsync(string title, string subtitle,
        IReadOnlyList<MovementDetailLine> lines)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var dialog = new MovementDetailDialog(
            new MovementDetailViewModel(title, subtitle, lines));
        // The task completes only when the dialog closes, so the view model waits for the user to
        // dismiss it.
        await dialog.ShowDialog<object>(owner);
    }

    private async Task<string?> PickSaveAsync(string defaultName, string ext)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return null;
        return await ReportFilePicker.PickSaveAsync(owner, defaultName, ext);
    }

    private async Task AlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var dialog = new AlertDialog(message);
        await dialog.ShowDialog<object>(owner);
    }
}
