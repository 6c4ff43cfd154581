/*
 * Code-behind for the monthly category report. When its view model arrives as DataContext, it
 * hands the view model delegates for the save dialog, alerts and the detail dialog, each owned by
 * the hosting window. It rebuilds the grid columns whenever the month list changes and turns a
 * double-tap into a drill-down on the selected row.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class CategoryMonthlyReportView : UserControl
{
    public CategoryMonthlyReportView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The delegates are set only when the DataContext is this view model type; any other
        // DataContext leaves them untouched.
        if (DataContext is CategoryMonthlyReportViewModel vm)
        {
            vm.PickSaveFileAsync = PickSaveAsync;
            vm.AlertAsync = AlertAsync;
            vm.ShowDetailAsync = ShowDetailAsync;
            vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    // Uma coluna por mês do intervalo: refeitas sempre que Meses muda.
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Meses trigger a rebuild; other property changes are ignored.
        if (e.PropertyName != nameof(CategoryMonthlyReportViewModel.Meses) || sender is not CategoryMonthlyReportViewModel vm)
            return;

        // The grid is fully rebuilt: Categoria, then one column per month bound by index into
        // ValoresPorMes, then Total. Three months give 5 columns.
        LinhasGrid.Columns.Clear();
        LinhasGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Categoria",
            Binding = new Avalonia.Data.Binding("Categoria"),
            Width = DataGridLength.Auto,
        });
        for (int i = 0; i < vm.Meses.Count; i++)
        {
            LinhasGrid.Columns.Add(new DataGridTextColumn
            {
                Header = vm.Meses[i].ToString("MMM yy"),
                Binding = new Avalonia.Data.Binding($"ValoresPorMes[{i}]") { StringFormat = "N2" },
                CellStyleClasses = { "num" },
                Width = new DataGridLength(100),
            });
        }
        LinhasGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Total",
            Binding = new Avalonia.Data.Binding("Total") { StringFormat = "N2" },
            CellStyleClasses = { "num" },
            Width = new DataGridLength(110),
        });
    }

    private void OnLinhaDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The drill-down uses the grid's selected item, not the tapped element, and does nothing
        // if nothing is selected.
        if (DataContext is CategoryMonthlyReportViewModel vm && LinhasGrid.SelectedItem is CategoryMonthlyRow row)
            vm.DrillDownCommand.Execute(row);
    }

    private async Task ShowDetailAsync(string title, string subtitle, IReadOnlyList<MovementDetailLine> lines)
    {
        // All three dialogs need a Window owner. Outside a Window the detail and alert dialogs are
        // skipped, and PickSaveAsync returns null, which looks the same as a cancel.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await new MovementDetailDialog(new MovementDetailViewModel(title, subtitle, lines)).ShowDialog(owner);
    }

    private async Task<string?> PickSaveAsync(string defaultName, string ext)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return null;
        return await ReportFilePicker.PickSaveAsync(owner, defaultName, ext);
    }

    private async Task AlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await new AlertDialog(message).ShowDialog(owner);
    }
}
