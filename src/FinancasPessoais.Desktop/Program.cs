/*
 * Starts the desktop app: Main sets pt-PT culture, tries to create a named Windows mutex, hooks
 * crash logging, builds the dependency-injection container into the static Services property, and
 * only then runs Avalonia's classic desktop lifetime. The order matters because culture must be
 * fixed before any thread or binding runs, and Services must be assigned before the app starts so
 * code running inside it never sees the unassigned property. Crash entries are appended to
 * crash.log in AppPaths.DataDirectory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop;

static class Program
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced for the whole process; it is null on
    /// non-Windows or when creation threw.
    /// </summary>
    private static Mutex? _instanceMutex;
    private const string InstanceMutexName = @"Global\FinancasPessoais-A4F3C2E1";

    /// <summary>
    /// Assigned once in Main by BuildServices; before that the default! value is null despite the
    /// non-nullable type.
    /// </summary>
    public static IServiceProvider Services { get; internal set; } = default!;

    [STAThread]
    public static void Main(string[] args)
    {
        ForcePortugueseCulture();
        // Created with initiallyOwned false, so this call only opens or creates the named mutex
        // without taking ownership.
        _instanceMutex = TryCreateInstanceMutex();
        InstallCrashLogging();
        Services = BuildServices();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Culture.current vem das definicoes regionais do Windows. Se forem
    // en-US, a conversão de decimais dos bindings falha em Parse("5,5", CurrentCulture) e
    // devolve UnsetValue -> erro de binding no Avalonia. Tambem e preciso setar
    // DefaultThreadCurrentCulture, que rege o CurrentCulture das threads in-flight
    // (Tasks continuadas pelo thread-pool) durante o arranque.
    private static void ForcePortugueseCulture()
    {
        var culture = CultureInfo.GetCultureInfo("pt-PT");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    // Mutex global (Windows). O display-name do Mutex inclui "Local\" ou "Global\".
    // Global\ atravessa sessoes; se o nome for usado dentro de uma TS session
    // diferente, OpenExisting pode falhar por falta de privilegio (Access denied).
    // Em alvos nao-Windows, devolvemos null - sem suporte nativo nesta versao.
    private static Mutex? TryCreateInstanceMutex()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Any exception, such as access denied across sessions, is swallowed and yields null, so
        // startup continues without the mutex.
        try { return new Mutex(false, InstanceMutexName); }
        catch { return null; }
    }

    // Crash log: o WinExe em Release nao tem console atached, e sem isto um
    // InvalidOperationException cross-thread ou similar desaparece sem trace.
    private static void InstallCrashLogging()
    {
        // ExceptionObject is not always an Exception; the as cast then gives null and the entry
        // records only the origin.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogException(e.ExceptionObject as Exception, "AppDomain.UnhandledException");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogException(e.Exception, "TaskScheduler.UnobservedTaskException");
            // Marks the task exception as observed once it has been logged.
            e.SetObserved();
        };
    }

    private static void LogException(Exception? ex, string origem)
    {
        try
        {
            AppPaths.EnsureDataDirectory();
            var path = Path.Combine(AppPaths.DataDirectory, "crash.log");
            // Each entry is a local timestamp and origin line, then the exception's ToString, then
            // a blank line separating entries.
            var linha = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {origem}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}";
            // AppendAllText creates the file when absent and appends otherwise, so entries
            // accumulate across runs.
            File.AppendAllText(path, linha);
        }
        catch
        {
            // Logging de crash nunca pode crashar a app.
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    internal static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();

        // Core registrations come first; with Microsoft DI a later registration of the same
        // service type wins for single resolution.
        services.AddFinancasCore();

        // Transient registrations give a new instance on every resolution, so these screens start
        // with fresh state each time.
        services.AddTransient<AccountsViewModel>();
        services.AddTransient<CategoriesViewModel>();
        services.AddTransient<MovementsViewModel>();

        // Singletons: um unico dashboard por sessao para que registos criados na
        // aba Contas/Categorizacoes apareçam sem precisar refrescar.
        services.AddSingleton<SituacaoAtualViewModel>();
        services.AddSingleton<AgendaViewModel>();
        services.AddSingleton<FimDoMesViewModel>();
        services.AddSingleton<DisponibilidadesViewModel>();
        services.AddSingleton<HistoricoViewModel>();
        services.AddSingleton<PatrimonioViewModel>();
        services.AddSingleton<BackupViewModel>();
        services.AddSingleton<NotificationsViewModel>();

        // Reports, budget, credits and cards are also transient, so each request builds a fresh
        // instance.
        services.AddTransient<CategoryReportViewModel>();
        services.AddTransient<IncomeExpenseReportViewModel>();
        services.AddTransient<AccountStatementReportViewModel>();
        services.AddTransient<CategoryMonthlyReportViewModel>();
        services.AddTransient<DesignationReportViewModel>();
        services.AddTransient<BudgetViewModel>();
        services.AddTransient<CreditsViewModel>();
        services.AddTransient<CardsViewModel>();

        // Singletons are only created on their first resolution, not here.
        return services.BuildServiceProvider();
    }
}
