/*
 * Connects the credits list's view model to modal dialogs and an account editor. When the data
 * context becomes a CreditsViewModel, the view gives it delegates, so it can ask for confirmation,
 * show alerts and get a payment choice without touching windows. Double-tapping a grid row edits
 * the selected credit's account and reloads the list if anything changed. Each dialog helper needs
 * this control inside a Window; otherwise it shows nothing and returns false, null or nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop.Views;

public partial class CreditsView : UserControl
{
    public CreditsView()
    {
        InitializeComponent();
        // Wiring on each data context change lets a view model assigned after construction still
        // receive the dialog delegates.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is CreditsViewModel vm)
        {
            vm.ConfirmAsync = ConfirmAsync;
            vm.AlertAsync = AlertAsync;
            vm.PickPaymentAsync = PickPaymentAsync;
        }
    }

    private async void OnCreditoDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only taps inside a DataGridRow count, so taps on headers or empty grid space are
        // ignored.
        if (e.Source is not Control { } source) return;
        var row = source.FindAncestorOfType<DataGridRow>();
        if (row is null) return;

        if (DataContext is not CreditsViewModel vm || vm.Selected is null) return;

        var accounts = Program.Services.GetRequiredService<IAccountRepository>();
        var credits = Program.Services.GetRequiredService<ICreditFacilityRepository>();
        var cards = Program.Services.GetRequiredService<ICreditCardRepository>();

        var changed = await AccountEditing.EditAsync(
            vm.Selected.Facility.AccountId, accounts, credits, cards, OpenAccountEditorAsync);
        // Reload only when the editor reports a change, so the grid shows the updated account
        // data.
        if (changed) await vm.LoadAsync();
    }

    private async Task<bool> OpenAccountEditorAsync(AccountEditorViewModel editorVm)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        var dialog = new AccountEditorWindow(editorVm);
        return await dialog.ShowDialog<bool>(owner);
    }

    private async Task<PaymentChoice?> PickPaymentAsync(CreditSummary credito, IReadOnlyList<Account> contas)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return null;
        var dialog = new RegisterPaymentDialog(new RegisterPaymentViewModel(credito, contas));
        return await dialog.ShowDialog<PaymentChoice?>(owner);
    }

    private async Task<bool> ConfirmAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        var dialog = new ConfirmDialog(message);
        return await dialog.ShowDialog<bool>(owner);
    }

    private async Task AlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var dialog = new AlertDialog(message);
        // The alert's result is discarded; awaiting it holds the caller until the dialog closes.
        await dialog.ShowDialog<object?>(owner);
    }
}
