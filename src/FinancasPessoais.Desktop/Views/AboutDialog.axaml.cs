/*
 * Code-behind for the About window: the constructor fills the version line from AppInfo.Version,
 * the manual button opens the fixed manual address through the window's launcher, and the close
 * button closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.Services;

namespace FinancasPessoais.Desktop.Views;

public partial class AboutDialog : Window
{
    // Documentacao estatica do projeto - aberta no browser do utilizador.
    private const string ManualUrl = "https://manual.example/financas/manual";

    public AboutDialog()
    {
        InitializeComponent();
        VersionText.Text = $"Versão {AppInfo.Version}";
    }

    private async void OnOpenManual(object? sender, RoutedEventArgs e)
    {
        // With no top level or launcher, the click does nothing.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is not null)
            await launcher.LaunchUriAsync(new Uri(ManualUrl));
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
