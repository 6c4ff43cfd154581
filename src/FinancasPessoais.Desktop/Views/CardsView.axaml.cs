/*
 * Opens the account editor when a card row is double-tapped. It checks that the tap came from a
 * grid row and that a card is selected, takes the three repositories from the app's service
 * provider, and hands them with the account id to AccountEditing.EditAsync along with a
 * modal-dialog callback. When that call returns true, the card list is reloaded.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Vista de cartões de crédito; duplo clique num cartão abre a janela de edição da conta.
/// </summary>
public partial class CardsView : UserControl
{
    public CardsView()
    {
        InitializeComponent();
    }

    private async void OnCartaoDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Taps on headers or empty grid space have no DataGridRow ancestor, so they are ignored.
        if (e.Source is not Control source ||
            source.FindAncestorOfType<DataGridRow>() is null)
        {
            return;
        }

        if (DataContext is not CardsViewModel vm || vm.Selected is null) { return; }

        var accounts = Program.Services.GetRequiredService<IAccountRepository>();
        var facilities = Program.Services.GetRequiredService<ICreditFacilityRepository>();
        var cartoes = Program.Services.GetRequiredService<ICreditCardRepository>();

        if (await AccountEditing.EditAsync(vm.Selected.Card.AccountId, accounts, facilities, cartoes,
                OpenAccountEditorAsync))
        {
            await vm.LoadAsync();
        }
    }

    // Diálogo modal de edição da conta.
    private async Task<bool> OpenAccountEditorAsync(AccountEditorViewModel editorVm)
    {
        // If the view is not hosted in a Window, no dialog is shown and false is returned.
        if (TopLevel.GetTopLevel(this) is not Window owner) { return false; }
        return await new AccountEditorWindow(editorVm).ShowDialog<bool>(owner);
    }
}
