/*
 * Shows an import's result in a window, with the imported and skipped counts and either the error
 * list or a no-errors message, and closes when the OK button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.Views;

public partial class ImportReportDialog : Window
{
    public ImportReportDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before they are filled.
    /// </summary>
    public ImportReportDialog(ImportReport report) : this()
    {
        SummaryText.Text = $"Importados: {report.Imported}   ·   Saltados: {report.Skipped}";
        // With no errors, the header says so and the list is left without items.
        if (report.Errors.Count == 0)
        {
            ErrorsHeader.Text = "Sem erros.";
        }
        else
        {
            ErrorsList.ItemsSource = report.Errors;
        }
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
