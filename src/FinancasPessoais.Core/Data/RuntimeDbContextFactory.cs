using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Data;

/// <summary>
/// Cria contextos lendo o caminho actual em runtime a cada chamada — cada chamada a CreateDbContext
/// devolve um context novo com o caminho atual do IDbPathProvider.
/// </summary>
public sealed class RuntimeDbContextFactory : IDbContextFactory<FinancasDbContext>
{
    private readonly IDbPathProvider _pathProvider;

    public RuntimeDbContextFactory(IDbPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public FinancasDbContext CreateDbContext()
    {
        var options = new DbContextOptionsBuilder<FinancasDbContext>()
            .UseSqlite($"Data Source={_pathProvider.CurrentPath}")
            .Options;
        return new FinancasDbContext(options);
    }
}
