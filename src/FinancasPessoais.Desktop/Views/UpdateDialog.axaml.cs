/*
 * Shows an available update with the installed and latest versions and the release notes, and on
 * confirmation downloads the installer through the update service while showing progress. The
 * window closes with the installer path on success, or with null when the user postpones, so the
 * caller learns the outcome from the Close result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.Views;

public partial class UpdateDialog : Window
{
    private readonly IUpdateService? _updateService;
    private readonly UpdateInfo? _info;

    /// <summary>Construtor sem dados — só para o designer/XAML.</summary>
    public UpdateDialog() { InitializeComponent(); }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent creates the named controls
    /// before they are filled in.
    /// </summary>
    public UpdateDialog(IUpdateService updateService, UpdateInfo info) : this()
    {
        _updateService = updateService;
        _info = info;

        HeadlineText.Text = $"Está disponível a versão {info.LatestVersion}.";
        SubtitleText.Text = $"Tens instalada a versão {info.CurrentVersion}. Queres atualizar agora?";

        if (string.IsNullOrWhiteSpace(info.ReleaseNotes))
            NotesPanel.Children.Add(new TextBlock { Text = "(Sem notas para esta versão.)", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        else
            MarkdownNotesRenderer.Render(NotesPanel, info.ReleaseNotes);
    }

    private void OnLaterClick(object? sender, RoutedEventArgs e) => Close(null);

    private async void OnUpdateClick(object? sender, RoutedEventArgs e)
    {
        // Both buttons are disabled during the download, so a second click cannot start another
        // download or close the window midway.
        UpdateButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        DownloadProgress.IsVisible = true;
        SubtitleText.Text = "A descarregar a atualização…";

        var progress = new Progress<double>(v =>
        {
            // Post puts each progress value write on the UI thread.
            Dispatcher.UIThread.Post(() => DownloadProgress.Value = v);
        });

        try
        {
            var installerPath = await _updateService!.DownloadInstallerAsync(_info!, progress);
            Close(installerPath);
        }
        catch (Exception ex)
        {
            // On failure the controls are restored so the user can retry or postpone, and the
            // exception message replaces the subtitle.
            DownloadProgress.IsVisible = false;
            UpdateButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
            SubtitleText.Text = $"Falha ao descarregar: {ex.Message}";
        }
    }
}
