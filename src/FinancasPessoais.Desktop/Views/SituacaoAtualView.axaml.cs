/*
 * Connects the view's clicks to its view model. Clicking an account asks the view model to open
 * it. Add and edit run AccountEditing with repositories resolved from Program.Services and a
 * dialog callback, then reload the view model when that call returns true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop.Views;

public partial class SituacaoAtualView : UserControl
{
    public SituacaoAtualView()
    {
        InitializeComponent();
    }

    private void OnAccountClick(object? sender, RoutedEventArgs e)
    {
        // Each row's DataContext is an AccountBalance. The click does nothing unless both the row
        // and this view carry the expected data contexts.
        if (sender is Control { DataContext: Core.Services.AccountBalance balance }
            && DataContext is SituacaoAtualViewModel vm)
            vm.RequestOpenAccount(balance.Account.Id);
    }

    private async void OnAddAccountClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SituacaoAtualViewModel vm)
            return;

        // The list reloads only when CreateAsync returns true.
        if (await AccountEditing.CreateAsync(
                Program.Services.GetRequiredService<IAccountRepository>(),
                Program.Services.GetRequiredService<ICreditFacilityRepository>(),
                Program.Services.GetRequiredService<ICreditCardRepository>(),
                OpenAccountEditorAsync))
            await vm.LoadAsync();
    }

    private async void OnEditAccountClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: Core.Services.AccountBalance balance })
            return;
        if (DataContext is not SituacaoAtualViewModel vm)
            return;

        if (await AccountEditing.EditAsync(
                balance.Account.Id,
                Program.Services.GetRequiredService<IAccountRepository>(),
                Program.Services.GetRequiredService<ICreditFacilityRepository>(),
                Program.Services.GetRequiredService<ICreditCardRepository>(),
                OpenAccountEditorAsync))
            await vm.LoadAsync();
    }

    /// <summary>
    /// Returns false without showing anything when the view isn't hosted in a Window. Otherwise it
    /// shows the editor modally over that window and returns its bool result.
    /// </summary>
    private async Task<bool> OpenAccountEditorAsync(AccountEditorViewModel editorVm)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return false;
        return await new AccountEditorWindow(editorVm).ShowDialog<bool>(owner);
    }
}
