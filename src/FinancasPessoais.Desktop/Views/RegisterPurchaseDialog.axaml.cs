/*
 * Window that collects a purchase to register. It hands its view model callbacks that open the
 * split editor and quick category creation as dialogs owned by this window. It closes with the
 * view model's input on confirm, or null on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class RegisterPurchaseDialog : Window
{
    public RegisterPurchaseDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the view model is
    /// attached.
    /// </summary>
    public RegisterPurchaseDialog(RegisterPurchaseViewModel vm) : this()
    {
        DataContext = vm;
        vm.OpenSplitEditorAsync = OpenSplitEditorAsync;
        // «+ Nova...» cria uma categoria para o tipo do movimento (despesa
        // ou receita) sem sair deste diálogo.
        vm.OpenNewCategoryAsync = tipo => QuickCategoryFlow.RunAsync(this, tipo);
    }

    private async Task<SplitEditorResult> OpenSplitEditorAsync(SplitEditorViewModel splitVm)
    {
        return await new SplitEditorWindow(splitVm).ShowDialog<SplitEditorResult>(this);
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // An invalid form leaves the dialog open.
        if (DataContext is not RegisterPurchaseViewModel vm || !vm.IsValid)
        {
            return;
        }

        Close(vm.ToInput());
    }

    /// <summary>
    /// A null result tells the caller of ShowDialog that nothing was entered.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
