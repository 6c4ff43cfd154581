namespace FinancasPessoais.Core.Data;

/// <summary>Resolve em runtime o caminho do ficheiro SQLite actualmente aberto — permite mudar de BD sem reiniciar a app.</summary>
public interface IDbPathProvider
{
    string CurrentPath { get; }

    void SetPath(string path);
}
