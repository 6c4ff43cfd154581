/*
 * Connects the designation report view model to dialogs owned by this view: once the data context
 * is that view model, it receives delegates to pick a save path, show an alert and show movement
 * details. A double tap on a grid row runs the drill-down command with that row. Outside a Window,
 * each dialog helper does nothing and the picker returns null.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class DesignationReportView : UserControl
{
    public DesignationReportView()
    {
        InitializeComponent();
        // Wiring runs on every data context change, so a replacement view model also gets the
        // delegates.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is DesignationReportViewModel vm)
        {
            vm.PickSaveFileAsync = PickSaveAsync;
            vm.AlertAsync = AlertAsync;
            vm.ShowDetailAsync = ShowDetailAsync;
        }
    }

    private void OnLinhaDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A tap with no selected row is ignored.
        if (DataContext is DesignationReportViewModel vm && LinhasGrid.SelectedItem is DesignationReportRow row)
            vm.DrillDownCommand.Execute(row);
    }

    private async Task ShowDetailAsync(string title, string? subtitle, IReadOnlyList<MovementDetailLine> lines)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        var vm = new MovementDetailViewModel(title, subtitle, lines);
        await new MovementDetailDialog(vm).ShowDialog(w);
    }

    private async Task<string?> PickSaveAsync(string defaultName, string ext)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return null;
        return await ReportFilePicker.PickSaveAsync(w, defaultName, ext);
    }

    private async Task AlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        await new AlertDialog(message).ShowDialog(w);
    }
}
