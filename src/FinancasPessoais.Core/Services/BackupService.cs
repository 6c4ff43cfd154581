/*
 * Writes ZIP backups that hold a copy of the SQLite database and a JSON metadata entry, reads them
 * back and restores one over a database file. CreateBackupAsync ensures a device ID exists, counts
 * rows and takes a VACUUM INTO snapshot into a uniquely named temporary file. It then zips that
 * file with the metadata and marks the sync row as clean. RestoreBackupAsync extracts to a
 * temporary file, clears the SQLite pools, deletes the old database with its -wal and -shm files,
 * and moves the extracted file into place.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

// Backup app-level: ZIP compactado com o .db + metadata.json. O backup gera uma cópia consistente
// via `VACUUM INTO` e empacota esse arquivo separado—copiar o .db vivo enquanto o WAL
// muda dá um snapshot corrompido. Restore extrai para arquivo temporário e só substitui
// o banco depois que a extração termina.
public class BackupService : IBackupService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    /// <summary>
    /// ReadBackupAsync and RestoreBackupAsync look entries up by these names, so renaming them
    /// makes existing backups unreadable.
    /// </summary>
    private const string DbEntryName = "financas.db";
    private const string MetadataEntryName = "metadata.json";
    /// <summary>Versão do programa, escrita nos backups e comparada nas atualizações.</summary>
    public const string AppVersion = "0.1.0";

    public BackupService(IDbContextFactory<FinancasDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<BackupMetadata> CreateBackupAsync(string destinationPath, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        // The snapshot goes next to the destination, or into AppPaths.DataDirectory when the path
        // has no directory part; the GUID keeps concurrent backups from colliding.
        var snapshotPath = Path.Combine(
            string.IsNullOrEmpty(dir) ? AppPaths.DataDirectory : dir,
            $"financas.snapshot.{Guid.NewGuid():N}.db");

        try
        {
            // Contagens + snapshot consistente via VACUUM INTO (escreve um .db completo,
            // já livre de WAL/shm).
            BackupMetadata metadata;
            await using (var db = await _factory.CreateDbContextAsync(ct))
            {
                var movementsCount = await db.Movements.CountAsync(ct);
                var accountsCount = await db.Accounts.CountAsync(ct);
                // Called before VACUUM INTO, so a newly generated device ID is already saved and
                // ends up inside the snapshot.
                var deviceId = await GetOrCreateDeviceIdAsync(db, ct);

                // The interpolated path is sent as a SQL parameter; SQLite refuses a non-empty
                // existing target, which the unique name avoids.
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"VACUUM INTO {snapshotPath};", ct);
                // CreatedAt is UTC and is reused below as LastSyncAt, so the metadata and the sync
                // row carry the same instant.
                metadata = new BackupMetadata(DateTime.UtcNow, deviceId, AppVersion, movementsCount, accountsCount);
            }

            // Monta o ZIP a partir do snapshot.
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            // The file is a valid ZIP only once the ZipArchive is disposed at the end of this
            // block, because disposal writes the central directory.
            await using (var zipStream = File.Create(destinationPath))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                var dbEntry = archive.CreateEntry(DbEntryName, CompressionLevel.Optimal);
                await using (var entryStream = dbEntry.Open())
                await using (var dbFile = File.OpenRead(snapshotPath))
                {
                    await dbFile.CopyToAsync(entryStream, ct);
                }

                var metaEntry = archive.CreateEntry(MetadataEntryName, CompressionLevel.Optimal);
                await using (var entryStream = metaEntry.Open())
                {
                    // Default property naming is used here, which matches the default options that
                    // ReadBackupAsync deserializes with.
                    var json = JsonSerializer.SerializeToUtf8Bytes(metadata, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });
                    await entryStream.WriteAsync(json, ct);
                }
            }

            // Marca dirty flag como limpa para refletir que o backup tirou o snapshot atual.
            await using (var db = await _factory.CreateDbContextAsync(ct))
            {
                // Only the first row is used; if it is missing, it is recreated with Id 1 and the
                // device ID from the metadata.
                var sync = await db.SyncMetadatas.FirstOrDefaultAsync(ct);
                if (sync is null)
                {
                    sync = new SyncMetadata { Id = 1, DeviceId = metadata.DeviceId };
                    db.SyncMetadatas.Add(sync);
                }
                sync.LastSyncAt = metadata.CreatedAt;
                sync.DirtyFlag = false;
                await db.SaveChangesAsync(ct);
            }

            return metadata;
        }
        finally
        {
            // Runs on success and on failure, so the uncompressed snapshot never outlives the
            // call.
            if (File.Exists(snapshotPath))
                File.Delete(snapshotPath);
        }
    }

    public async Task<BackupInfo> ReadBackupAsync(string sourcePath, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(sourcePath);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Read);

        // Both entries must exist, but only metadata.json is parsed; the database entry is checked
        // for presence, not opened.
        var metaEntry = archive.GetEntry(MetadataEntryName)
            ?? throw new InvalidDataException("Backup inválido: falta metadata.json");

        if (archive.GetEntry(DbEntryName) is null)
            throw new InvalidDataException("Backup inválido: falta financas.db");

        await using var metaStream = metaEntry.Open();
        using var reader = new StreamReader(metaStream, Encoding.UTF8);
        var json = await reader.ReadToEndAsync(ct);
        BackupMetadata? metadata;
        // Malformed JSON and a JSON null both become null and produce the same
        // InvalidDataException.
        try { metadata = JsonSerializer.Deserialize<BackupMetadata>(json); }
        catch (JsonException) { metadata = null; }
        if (metadata is null)
            throw new InvalidDataException("Backup inválido: metadata.json corrompido");

        var info = new FileInfo(sourcePath);
        // The size is the length of the ZIP file on disk, not of the database inside it.
        return new BackupInfo(sourcePath, metadata, info.Length);
    }

    public async Task RestoreBackupAsync(string sourcePath, string destinationDbPath, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(destinationDbPath);
        var tempPath = Path.Combine(
            string.IsNullOrEmpty(dir) ? AppPaths.DataDirectory : dir,
            $"financas.restore.{Guid.NewGuid():N}.db");

        try
        {
            await using (var fs = File.OpenRead(sourcePath))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                var dbEntry = archive.GetEntry(DbEntryName)
                    ?? throw new InvalidDataException("Backup inválido: falta financas.db");

                await using (var entryStream = dbEntry.Open())
                await using (var temp = File.Create(tempPath))
                {
                    await entryStream.CopyToAsync(temp, ct);
                }
            }

            // Closing pooled connections releases file handles, so the old database and its -wal
            // and -shm files can be deleted.
            SqliteConnection.ClearAllPools();

            // Cleanup WAL/shm leftovers que pertencem ao DB que vamos sobrescrever.
            foreach (var stale in new[] { destinationDbPath + "-wal", destinationDbPath + "-shm", destinationDbPath })
            {
                // A leftover -wal file would be treated by SQLite as belonging to the restored
                // file of the same name.
                if (File.Exists(stale))
                    File.Delete(stale);
            }

            // Reached only after extraction completes, so a failed or cancelled extraction leaves
            // the current database in place.
            File.Move(tempPath, destinationDbPath);
        }
        catch
        {
            // Removes a partially written temp file before rethrowing; after a successful move,
            // that path no longer exists.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Returns the stored ID, or generates an N-format GUID when the row is missing or the ID is
    /// empty, saving it at once.
    /// </summary>
    private static async Task<string> GetOrCreateDeviceIdAsync(FinancasDbContext db, CancellationToken ct)
    {
        var sync = await db.SyncMetadatas.FirstOrDefaultAsync(ct);
        if (sync is not null && !string.IsNullOrEmpty(sync.DeviceId))
            return sync.DeviceId;

        var id = Guid.NewGuid().ToString("N");
        if (sync is null)
        {
            sync = new SyncMetadata { Id = 1, DeviceId = id };
            db.SyncMetadatas.Add(sync);
        }
        else
        {
            sync.DeviceId = id;
        }
        await db.SaveChangesAsync(ct);
        return id;
    }
}
