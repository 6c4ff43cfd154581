/*
 * Wires dialog-opening callbacks into the view model whenever the DataContext becomes an
 * AgendaViewModel, so the view model can request editor, payment, postpone, confirmation and alert
 * dialogs without touching windows. Each callback finds the enclosing Window, shows a modal dialog
 * owned by it and returns the dialog's result. Without a Window it returns null, false or nothing.
 * Double-tapping a recurrence row routes that occurrence to EditCommand.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FinancasPessoais.Desktop.Views;

public partial class AgendaView : UserControl
{
    public AgendaView()
    {
        InitializeComponent();
        // Assigning the callbacks on each DataContext change means a replacement view model also
        // receives them.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // A null DataContext or one of another type leaves any earlier view model's callbacks as
        // they were.
        if (DataContext is AgendaViewModel agendaVm)
        {
            agendaVm.OpenEditorAsync = OpenEditorAsync;
            agendaVm.AskConfirmationAsync = AskConfirmationAsync;
            agendaVm.ShowAlertAsync = ShowAlertAsync;
            agendaVm.PickPaymentAsync = PickPaymentAsync;
            agendaVm.PickCreditDateAsync = PickCreditDateAsync;
        }
    }

    // Duplo clique numa linha da lista de recorrências → editar.
    private void OnRecorrenciaDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The tapped row's DataContext is its item, so the edit only runs for a
        // RecurringOccurrence inside an AgendaViewModel view.
        if (sender is Control c
            && c.DataContext is RecurringOccurrence occ
            && DataContext is AgendaViewModel vm)
        {
            vm.EditCommand.Execute(occ);
        }
    }

    private async Task<RecurringMovement?> OpenEditorAsync(RecurringEditorViewModel editorVm)
    {
        // A modal dialog needs an owner Window; when none is found, null is returned as if the
        // user cancelled.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return null;

        var dialog = new RecurringEditorWindow(editorVm);
        return await dialog.ShowDialog<RecurringMovement?>(owner);
    }

    // Diálogo "registar prestação": devolve a escolha, ou null se cancelado.
    private async Task<PaymentChoice?> PickPaymentAsync(CreditSummary credito, IReadOnlyList<Account> contas)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return null;

        var dialog = new RegisterPaymentDialog(new RegisterPaymentViewModel(credito, contas));
        return await dialog.ShowDialog<PaymentChoice?>(owner);
    }

    // Diálogo "adiar": devolve a nova data, ou null se cancelado.
    private async Task<DateOnly?> PickCreditDateAsync(string descricao, DateOnly dataAtual)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return null;

        var dialog = new PostponeDialog(descricao, dataAtual);
        return await dialog.ShowDialog<DateOnly?>(owner);
    }

    private async Task<bool> AskConfirmationAsync(string message)
    {
        // No owner window counts as not confirmed.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return false;

        var dialog = new ConfirmDialog(message);
        return await dialog.ShowDialog<bool>(owner);
    }

    private async Task ShowAlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var dialog = new AlertDialog(message);
        // Awaiting holds the caller until the alert closes; the result is ignored.
        await dialog.ShowDialog<object?>(owner);
    }
}
