/*
 * Records describing a backup: when and on which device it was made, app version, counts, file
 * path and size.
 */
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

public record BackupMetadata(
    DateTime CreatedAt,
    string   DeviceId,
    string   AppVersion,
    int      MovementsCount,
    int      AccountsCount);

public record BackupInfo(
    string         Path,
    BackupMetadata Metadata,
    long           FileSize);
