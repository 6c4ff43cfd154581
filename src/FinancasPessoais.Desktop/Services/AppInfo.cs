using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.Services;

/// <summary>Dados do programa mostrados ao utilizador.</summary>
public static class AppInfo
{
    /// <summary>A versão do programa: a mesma que os backups registam e que as atualizações comparam.</summary>
    public static string Version => BackupService.AppVersion;
}
