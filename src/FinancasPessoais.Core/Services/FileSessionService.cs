/*
 * Manages which SQLite file the app works on, plus a recent-files list saved in app settings.
 * Initialize, NewDatabase and OpenDatabase all end the same way: ensure the schema exists through
 * the context factory, read sync metadata, then push the path to the saved recent list.
 * NewDatabase and OpenDatabase first clear connection pools and repoint the shared path provider,
 * so the factory's next context opens the new file. Only new or initial databases get default
 * categories seeded.
 */
using System.Collections.Generic;
using System.IO;
using FinancasPessoais.Core.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

/// <summary>Gere o ciclo de vida do ficheiro SQLite e a lista de recentes.</summary>
public sealed class FileSessionService : IFileSessionService
{
    private readonly IDbPathProvider _pathProvider;
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    private readonly ISyncMetadataService _metadataService;
    private readonly AppSettings _settings;

    public FileSessionService(
        IDbPathProvider pathProvider,
        IDbContextFactory<FinancasDbContext> factory,
        ISyncMetadataService metadataService)
    {
        _pathProvider = pathProvider;
        _factory = factory;
        _metadataService = metadataService;
        // Settings are read once here, and entries for files that no longer exist are pruned
        // before RecentFiles is exposed.
        _settings = AppSettingsStore.Load();
        _settings.PruneMissing();
    }

    public string CurrentPath => _pathProvider.CurrentPath;

    public IReadOnlyList<string> RecentFiles => _settings.RecentFiles;

    public void Initialize()
    {
        var dir = Path.GetDirectoryName(_pathProvider.CurrentPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        MigrateAndPrepare(seedIfEmpty: true);
        RegisterRecent(_pathProvider.CurrentPath);
    }

    public void NewDatabase(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The switch happens before deletion so pooled connections are cleared first. An existing
        // file at this path is then replaced by an empty, seeded database.
        SwitchTo(path);
        DeleteDatabaseFiles(path);
        MigrateAndPrepare(seedIfEmpty: true);
        RegisterRecent(path);
    }

    public void OpenDatabase(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Ficheiro de base de dados não encontrado.", path);

        SwitchTo(path);
        // Opening an existing file must NOT reseed defaults — the user may
        // have deliberately removed a category.
        MigrateAndPrepare(seedIfEmpty: false);
        RegisterRecent(path);
    }

    private void SwitchTo(string path)
    {
        // Closes pooled connections so none is left holding the previous file.
        SqliteConnection.ClearAllPools();
        _pathProvider.SetPath(path);
    }

    private void MigrateAndPrepare(bool seedIfEmpty)
    {
        using (var ctx = _factory.CreateDbContext())
        {
            ctx.Database.EnsureCreated();
            if (seedIfEmpty)
                DefaultData.SeedCategoriesIfEmpty(ctx);
        }
        // Blocks on the async metadata read because every caller of this method is synchronous.
        _metadataService.GetAsync().GetAwaiter().GetResult();
    }

    private void RegisterRecent(string path)
    {
        _settings.PushRecent(path);
        AppSettingsStore.Save(_settings);
    }

    private static void DeleteDatabaseFiles(string path)
    {
        // Also removes the WAL and shared-memory companion files, so no stale journal is applied
        // to the new database.
        foreach (var file in new[] { path, path + "-wal", path + "-shm" })
        {
            if (File.Exists(file)) File.Delete(file);
        }
    }
}
