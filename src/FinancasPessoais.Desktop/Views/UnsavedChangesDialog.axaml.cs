/*
 * Asks the user what to do about unsaved changes, showing when the last backup was made, and
 * closes with Cancel, Discard or Backup as the result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FinancasPessoais.Desktop.Views;

public partial class UnsavedChangesDialog : Window
{
    public UnsavedChangesDialog()
    {
        InitializeComponent();
    }

    public UnsavedChangesDialog(DateTime? lastBackupAt) : this()
    {
        // A null timestamp shows the no-backup message; otherwise it is shown in local time.
        DetailText.Text = lastBackupAt is { } backupAt
            ? $"Último backup: {backupAt.ToLocalTime():dd/MM/yyyy HH:mm}."
            : "Ainda não foi criado nenhum backup.";
    }

    /// <summary>
    /// Each handler closes the window, passing its choice as the dialog result.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(UnsavedChangesChoice.Cancel);

    private void OnDiscardClick(object? sender, RoutedEventArgs e) => Close(UnsavedChangesChoice.Discard);

    private void OnBackupClick(object? sender, RoutedEventArgs e) => Close(UnsavedChangesChoice.Backup);
}
