/*
 * Connects the category report view model to window-based dialogs. When the data context becomes a
 * CategoryReportViewModel, it receives delegates for saving files, alerts and movement details,
 * and a double-tap on the grid runs drill-down for the selected row. Each delegate first finds the
 * hosting Window and does nothing, or returns null, when there is none.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class CategoryReportView : UserControl
{
    public CategoryReportView()
    {
        InitializeComponent();
        // Delegates are reassigned each time a new view model becomes the data context.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is CategoryReportViewModel vm)
        {
            vm.PickSaveFileAsync = PickSaveAsync;
            vm.AlertAsync = AlertAsync;
            vm.ShowDetailAsync = ShowDetailAsync;
        }
    }

    private void OnLinhaDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is CategoryReportViewModel vm &&
            LinhasGrid.SelectedItem is CategoryReportRow row)
        {
            // Acts on the grid's selected row, so nothing runs while no row is selected.
            vm.DrillDownCommand.Execute(row);
        }
    }

    private async Task ShowDetailAsync(
        string title, string subtitle, IReadOnlyList<MovementDetailLine> lines)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        // Awaiting ShowDialog completes this task only when the dialog closes.
        await new MovementDetailDialog(new MovementDetailViewModel(title, subtitle, lines)).ShowDialog(window);
    }

    private async Task<string?> PickSaveAsync(string defaultName, string ext)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return null;
        return await ReportFilePicker.PickSaveAsync(window, defaultName, ext);
    }

    private async Task AlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        await new AlertDialog(message).ShowDialog(window);
    }
}
