namespace FinancasPessoais.Core.Services;

/// <summary>Modo de interpretação da fonte de actualização: um manifest próprio ou a API de GitHub Releases.</summary>
public enum UpdateSourceKind
{
    Manifest = 0,
    GitHubRelease,
}
