/*
 * Keeps a list of designation names. Reads return the names sorted, and writes insert a name only
 * when no case-insensitive match already exists.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

public class DesignacaoRepository : IDesignacaoRepository
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    public DesignacaoRepository(IDbContextFactory<FinancasDbContext> factory) { _factory = factory; }

    public async Task<IReadOnlyList<string>> GetAllNamesAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Designacoes
            .AsNoTracking()
            .OrderBy(d => d.Nome)
            .Select(d => d.Nome)
            .ToListAsync(ct);
    }

    public async Task EnsureExistsAsync(string nome, CancellationToken ct = default)
    {
        // Null, empty and whitespace-only names all end up as an empty string, and the guard below
        // leaves before any context is opened.
        var normalizado = nome?.Trim() ?? string.Empty;
        if (normalizado.Length == 0) return;

        await using var db = await _factory.CreateDbContextAsync(ct);
        var lower = normalizado.ToLower();
        // Both sides are lowered before the comparison. With "Saúde" stored, a call with " saúde "
        // finds a match and inserts nothing.
        var exists = await db.Designacoes.AnyAsync(d => d.Nome.ToLower() == lower, ct);
        if (!exists)
        {
            // The trimmed text is stored with its original casing, not the lowered form used for
            // the comparison.
            db.Designacoes.Add(new Designacao { Nome = normalizado });
            await db.SaveChangesAsync(ct);
        }
    }
}
