using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

/// <summary>Lê os metadados de sincronização.</summary>
public interface ISyncMetadataService
{
    Task<SyncMetadata> GetAsync(CancellationToken ct = default);
}
