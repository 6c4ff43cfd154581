/*
 * Shows a confirmation window for restoring a backup. The BackupInfo constructor chains to the
 * parameterless one so InitializeComponent builds DetailsPanel before one label/value row per
 * detail is added. The buttons close the window with true or false as its dialog result.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;
using FinancasPessoais.Core.Services;
using System.IO;

namespace FinancasPessoais.Desktop.Views;

public partial class RestoreConfirmDialog : Window
{
    public RestoreConfirmDialog()
    {
        InitializeComponent();
    }

    public RestoreConfirmDialog(BackupInfo info) : this()
    {
        // Bytes become kilobytes as a double, e.g. 2560 bytes gives 2.5, shown with one decimal
        // under the current culture.
        var tamanhoKb = info.FileSize / 1024.0;
        AddDetail("Ficheiro", Path.GetFileName(info.Path));
        // Converted to local time before formatting, so the user sees their own clock.
        AddDetail("Criado em", info.Metadata.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
        AddDetail("Dispositivo origem", info.Metadata.DeviceId);
        AddDetail("Versão da app", info.Metadata.AppVersion);
        AddDetail("Movimentos", info.Metadata.MovementsCount.ToString());
        AddDetail("Contas", info.Metadata.AccountsCount.ToString());
        AddDetail("Tamanho", $"{tamanhoKb:N1} KB");
    }

    private void AddDetail(string label, string value)
    {
        // A fixed 140-unit label column keeps values aligned across rows.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*")
        };

        var labelBlock = new TextBlock
        {
            Text = label,
            Opacity = 0.7
        };

        var valueBlock = new TextBlock
        {
            Text = value,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        };

        Grid.SetColumn(labelBlock, 0);
        Grid.SetColumn(valueBlock, 1);

        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);

        DetailsPanel.Children.Add(row);
    }

    /// <summary>
    /// Confirm yields true and cancel yields false.
    /// </summary>
    private void OnConfirmClick(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
