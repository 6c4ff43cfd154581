/*
 * Avalonia window that shows a passed-in message and closes itself when the OK click handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace FinancasPessoais.Desktop.Views;

public partial class AlertDialog : Window
{
    public AlertDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent creates MessageText before it is set.
    /// </summary>
    public AlertDialog(string message) : this()
    {
        MessageText.Text = message;
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
