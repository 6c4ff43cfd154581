using System.Globalization;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(FinancasPessoais.Tests.TestHost))]

namespace FinancasPessoais.Tests;

/// <summary>
/// O contentor do programa (Program.BuildServices) sobre uma pasta de dados temporária; cada teste
/// abre um ficheiro novo como o menu Ficheiro › Novo faz.
/// </summary>
public static class TestHost
{
    static TestHost()
    {
        Root = Path.Combine(Path.GetTempPath(), "fp-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // Como o Program.Main: as vistas formatam e voltam a ler datas e valores em pt-PT.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("pt-PT");
        Program.Services = Program.BuildServices();
    }

    public static string Root { get; }

    public static T Get<T>() where T : notnull => Program.Services.GetRequiredService<T>();

    /// <summary>Cria e abre um ficheiro de dados novo (categorias por omissão, sem contas).</summary>
    public static string NewDatabase()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".db");
        Get<IFileSessionService>().NewDatabase(path);
        return path;
    }

    /// <summary>Corre o dispatcher da janela até a condição se verificar (ou desiste e falha).</summary>
    public static async Task Until(Func<bool> condicao)
    {
        for (var i = 0; i < 250 && !condicao(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condicao());
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
