/*
 * Avalonia dialog that closes with the view model's choice on a valid confirm, or with null on
 * cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class RegisterPaymentDialog : Window
{
    public RegisterPaymentDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the view model is
    /// bound.
    /// </summary>
    public RegisterPaymentDialog(RegisterPaymentViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // An invalid entry or a missing view model leaves the dialog open.
        if (DataContext is not RegisterPaymentViewModel vm || !vm.IsValid)
            return;
        Close(vm.ToChoice());
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
