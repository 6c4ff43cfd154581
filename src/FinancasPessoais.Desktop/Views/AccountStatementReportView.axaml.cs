/*
 * Hands the statement view model a save-file picker and an alert box whenever it becomes the data
 * context; both callbacks need a hosting Window and otherwise do nothing.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class AccountStatementReportView : UserControl
{
    public AccountStatementReportView()
    {
        InitializeComponent();
        // The callbacks are set on every data context change, so a view model assigned later also
        // receives them.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is AccountStatementReportViewModel vm)
        {
            vm.PickSaveFileAsync = PickSaveAsync;
            vm.AlertAsync = AlertAsync;
        }
    }

    private async Task<string?> PickSaveAsync(string defaultName, string ext)
    {
        // Yields null when the control has no Window top level, for example before it is attached.
        if (TopLevel.GetTopLevel(this) is not Window win) return null;
        return await ReportFilePicker.PickSaveAsync(win, defaultName, ext);
    }

    private async Task AlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var dlg = new AlertDialog(message);
        // Awaiting the modal dialog keeps the task pending until the alert is closed.
        await dlg.ShowDialog<object>(win);
    }
}
