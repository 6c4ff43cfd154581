/*
 * Shows card cashback options bound to a CardCashbackViewModel and closes with its choice, or with
 * null when cancelled.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class CardCashbackDialog : Window
{
    public CardCashbackDialog()
    {
        InitializeComponent();
    }

    public CardCashbackDialog(CardCashbackViewModel vm) : this()
    {
        DataContext = vm;
        // Lets the view model open quick category creation owned by this dialog.
        vm.OpenNewCategoryAsync = tipo => QuickCategoryFlow.RunAsync(this, tipo);
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // An invalid form, or no view model as after the parameterless constructor, leaves the
        // dialog open.
        if (DataContext is not CardCashbackViewModel vm || !vm.IsValid) return;
        Close(vm.ToChoice());
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
