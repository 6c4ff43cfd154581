/*
 * Code-behind for an accounts view that gives its view model dialog callbacks and turns a
 * double-tap on a grid row into the edit command. When the data context becomes an
 * AccountsViewModel, it assigns delegates that show the account editor or a confirmation modally
 * over the hosting window and return the dialog's boolean result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FinancasPessoais.Desktop.ViewModels;
using System;
using System.Threading.Tasks;

namespace FinancasPessoais.Desktop.Views;

public partial class AccountsView : UserControl
{
    public AccountsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Runs on every data context change, so a replacement view model also gets the callbacks.
        if (DataContext is AccountsViewModel vm)
        {
            vm.OpenEditorAsync = OpenEditorAsync;
            vm.ConfirmAsync = ConfirmAsync;
        }
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        var source = e.Source as Control;
        var row = source?.FindAncestorOfType<DataGridRow>();
        // Taps that land outside any row, such as on a column header, do nothing.
        if (row is null) return;

        if (DataContext is AccountsViewModel vm && vm.EditCommand.CanExecute(null))
            vm.EditCommand.Execute(null);
    }

    private async Task<bool> OpenEditorAsync(AccountEditorViewModel editorVm)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        // Without a hosting Window no dialog can open, so the result is false, the same as
        // cancelling.
        if (owner is null) return false;

        var win = new AccountEditorWindow(editorVm);
        return await win.ShowDialog<bool>(owner);
    }

    private async Task<bool> ConfirmAsync(string message)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return false;

        var dlg = new ConfirmDialog(message);
        return await dlg.ShowDialog<bool>(owner);
    }
}
