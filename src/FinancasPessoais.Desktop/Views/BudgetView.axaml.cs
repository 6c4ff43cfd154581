/*
 * Gives each BudgetViewModel set as this control's DataContext a callback that shows a modal alert
 * dialog over the window hosting the control.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class BudgetView : UserControl
{
    public BudgetView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is BudgetViewModel vm)
        {
            vm.AlertAsync = AlertAsync;
        }
    }

    private async Task AlertAsync(string message)
    {
        // If the control has no Window as its top level, such as before it is attached, the alert
        // is skipped and the task completes at once.
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        await new AlertDialog(message).ShowDialog(win);
    }
}
