namespace FinancasPessoais.Core.Services;

public interface IBackupService
{
    /// <summary>Cria um backup do cofre atual em <paramref name="destinationPath"/> e devolve o metadata.</summary>
    Task<BackupMetadata> CreateBackupAsync(string destinationPath, CancellationToken ct = default);

    /// <summary>Lê o metadata de um backup existente.</summary>
    Task<BackupInfo> ReadBackupAsync(string sourcePath, CancellationToken ct = default);

    /// <summary>Restaura o cofre a partir do backup.</summary>
    Task RestoreBackupAsync(string sourcePath, string destinationDbPath, CancellationToken ct = default);
}
