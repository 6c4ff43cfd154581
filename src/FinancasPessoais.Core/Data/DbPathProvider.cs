namespace FinancasPessoais.Core.Data;

/// <summary>Guarda o caminho do ficheiro SQLite aberto; <see cref="SetPath"/> muda-o em runtime.</summary>
public sealed class DbPathProvider : IDbPathProvider
{
    public DbPathProvider(string path)
    {
        CurrentPath = path;
    }

    public string CurrentPath { get; private set; }

    public void SetPath(string path) => CurrentPath = path;
}
