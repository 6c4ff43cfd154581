/*
 * Returns the single sync metadata row, creating it on first use with Id 1 and a new 32-character
 * hex DeviceId.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

/// <summary>Lê a linha única (Id 1) de metadados; cria-a com um DeviceId novo se faltar.</summary>
public class SyncMetadataService : ISyncMetadataService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public SyncMetadataService(IDbContextFactory<FinancasDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<SyncMetadata> GetAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Takes whichever row comes first rather than querying Id 1.
        var sync = await db.SyncMetadatas.FirstOrDefaultAsync(ct);
        if (sync is null)
        {
            sync = new SyncMetadata { Id = 1, DeviceId = Guid.NewGuid().ToString("N") };
            db.SyncMetadatas.Add(sync);
            // This save only writes SyncMetadata, so FinancasDbContext raises no DadosAlterados
            // for it.
            await db.SaveChangesAsync(ct);
        }
        return sync;
    }
}
