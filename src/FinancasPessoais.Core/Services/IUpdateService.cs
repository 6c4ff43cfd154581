namespace FinancasPessoais.Core.Services;

/// <summary>Verifica e descarrega actualizações da aplicação.</summary>
public interface IUpdateService
{
    /// <summary>Devolve a informação de actualização publicada na origem configurada.</summary>
    Task<UpdateInfo> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>Descarrega o instalador e devolve o caminho local. Reporta progresso via <paramref name="progress"/> se fornecido.</summary>
    Task<string> DownloadInstallerAsync(UpdateInfo info, IProgress<double>? progress = null, CancellationToken ct = default);
}
