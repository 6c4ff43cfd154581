/*
 * Hosts the account editor form and closes it with a result: true when a valid view model saves,
 * false on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class AccountEditorWindow : Window
{
    public AccountEditorWindow()
    {
        InitializeComponent();
    }

    public AccountEditorWindow(AccountEditorViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Rechecks validity even though the save button's IsEnabled is bound to IsValid; with no
        // view model or invalid input the window stays open.
        if (DataContext is not AccountEditorViewModel vm || !vm.IsValid)
        {
            return;
        }
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
