/*
 * Reads and writes categories the same way as accounts: one context per call, untracked reads
 * sorted by name, and whole-entity updates.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

public class CategoryRepository : ICategoryRepository
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    public CategoryRepository(IDbContextFactory<FinancasDbContext> factory) { _factory = factory; }

    public async Task<IReadOnlyList<Category>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Categories.AsNoTracking().OrderBy(c => c.Nome).ToListAsync(ct);
    }

    public async Task<Category?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Categories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    /// <summary>
    /// Returns the instance passed in, which carries the generated Id once the save completes.
    /// </summary>
    public async Task<Category> AddAsync(Category category, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Categories.Add(category);
        await db.SaveChangesAsync(ct);
        return category;
    }

    public async Task UpdateAsync(Category category, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Categories.Update(category);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The category is loaded without its subcategories, so their removal relies on the cascade
        // configured in FinancasDbContext. Splits and recurring movements that used them, and
        // recurring movements on this category, keep existing with null references. An unknown id
        // does nothing.
        var category = await db.Categories.FindAsync(new object[] { id }, ct);
        if (category != null)
        {
            db.Categories.Remove(category);
            await db.SaveChangesAsync(ct);
        }
    }
}
