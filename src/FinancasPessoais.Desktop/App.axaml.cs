/*
 * Loads the XAML application resources. Once the framework is ready, it opens or creates the data
 * file and then shows the main window in desktop mode.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Cria (ou abre) o ficheiro de dados antes da primeira janela.
        Program.Services.GetRequiredService<IFileSessionService>().Initialize();

        // Other lifetimes get no main window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();

        base.OnFrameworkInitializationCompleted();
    }
}
