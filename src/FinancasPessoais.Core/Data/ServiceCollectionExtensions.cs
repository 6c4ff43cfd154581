/*
 * Registers the core data layer and every repository and service with dependency injection, all as
 * singletons. It picks the starting SQLite file once, at registration, and stores it in a single
 * shared DbPathProvider. RuntimeDbContextFactory reads that provider on each CreateDbContext call,
 * so the registered singletons get contexts for whichever path the provider holds at that moment.
 */
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Core.Data;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddFinancasCore(this IServiceCollection services)
    {
        // Called once, at registration, before the path is resolved or any context is created.
        AppPaths.EnsureDataDirectory();
        var dbPath = ResolveInitialDatabasePath();
        // Registered as a ready-made instance, so every consumer shares this one provider and the
        // path it currently holds.
        services.AddSingleton<IDbPathProvider>(new DbPathProvider(dbPath));
        // One factory is enough because it keeps only the provider and builds each context from
        // the path current at that call.
        services.AddSingleton<IDbContextFactory<FinancasDbContext>, RuntimeDbContextFactory>();
        services.AddSingleton<IFileSessionService, FileSessionService>();

        services.AddSingleton<IAccountRepository, AccountRepository>();
        services.AddSingleton<ICategoryRepository, CategoryRepository>();
        services.AddSingleton<ISubcategoryRepository, SubcategoryRepository>();
        services.AddSingleton<IMovementRepository, MovementRepository>();
        services.AddSingleton<ITransferRepository, TransferRepository>();
        services.AddSingleton<IRecurringMovementRepository, RecurringMovementRepository>();
        services.AddSingleton<IDesignacaoRepository, DesignacaoRepository>();
        services.AddSingleton<ICreditFacilityRepository, CreditFacilityRepository>();
        services.AddSingleton<ICreditCardRepository, CreditCardRepository>();

        services.AddSingleton<IBalanceService, BalanceService>();
        services.AddSingleton<ICreditService, CreditService>();
        services.AddSingleton<ICreditPaymentService, CreditPaymentService>();
        services.AddSingleton<ICreditCardService, CreditCardService>();
        services.AddSingleton<ICreditCardPaymentService, CreditCardPaymentService>();
        services.AddSingleton<ICreditCardCashbackService, CreditCardCashbackService>();
        services.AddSingleton<ICategoryQuickCreateService, CategoryQuickCreateService>();
        services.AddSingleton<IReportService, ReportService>();
        services.AddSingleton<IBudgetService, BudgetService>();
        services.AddSingleton<IRecurringOccurrenceService, RecurringOccurrenceService>();
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<ISyncMetadataService, SyncMetadataService>();
        services.AddSingleton<IImportExportService, CsvImportExportService>();
        services.AddSingleton<IAttachmentService, AttachmentService>();
        services.AddSingleton<IUpdateService, UpdateService>();

        return services;
    }

    /// <summary>Prioriza o último ficheiro aberto (persistido nas definições); fallback para o ficheiro default.</summary>
    private static string ResolveInitialDatabasePath()
    {
        var settings = AppSettingsStore.Load();
        var last = settings.LastOpenedPath;
        // Falls back to the default file when no last path was saved or that file no longer
        // exists, e.g. a saved path on a removed drive yields AppPaths.DatabasePath.
        return last is not null && File.Exists(last) ? last : AppPaths.DatabasePath;
    }
}
