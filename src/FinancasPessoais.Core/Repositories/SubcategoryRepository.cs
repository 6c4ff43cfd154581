/*
 * Serves subcategories through EF Core, opening a new context per call from the injected factory.
 * The option queries project straight into SubcategoryOption rows of id, category name and
 * subcategory name. They keep only active subcategories under active categories and sort by
 * category name, then subcategory name. The movement-type variant narrows these further by the
 * category's kind. Write methods save at once in their own context.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

public record SubcategoryOption(int Id, string CategoryName, string Name)
{
    /// <summary>
    /// Joins the two names with " &gt; ", so category A and subcategory B display as "A &gt; B".
    /// </summary>
    public string Display => $"{CategoryName} > {Name}";
}

public class SubcategoryRepository : ISubcategoryRepository
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public SubcategoryRepository(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<Subcategory>> GetByCategoryAsync(int categoryId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns every subcategory of the category, active or not, sorted by name; an unknown id
        // yields an empty list.
        return await db.Subcategories.AsNoTracking()
            .Where(s => s.CategoryId == categoryId)
            .OrderBy(s => s.Nome)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<SubcategoryOption>> GetAllOptionsAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Subcategories.AsNoTracking()
            .Where(s => s.Ativa && s.Category.Ativa)
            .OrderBy(s => s.Category.Nome)
            .ThenBy(s => s.Nome)
            .Select(s => new SubcategoryOption(s.Id, s.Category.Nome, s.Nome))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<SubcategoryOption>> GetOptionsForMovementTypeAsync(TipoMovimento tipo, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        IQueryable<Subcategory> q = db.Subcategories.AsNoTracking()
            .Where(s => s.Ativa && s.Category.Ativa);

        // Entrada and Reembolso both accept Receita or Ambas categories, and Saida accepts Despesa
        // or Ambas. Any other type value keeps all active options unfiltered.
        q = tipo switch
        {
            TipoMovimento.Entrada => q.Where(s => s.Category.Tipo == TipoCategoria.Receita || s.Category.Tipo == TipoCategoria.Ambas),
            TipoMovimento.Saida => q.Where(s => s.Category.Tipo == TipoCategoria.Despesa || s.Category.Tipo == TipoCategoria.Ambas),
            TipoMovimento.Reembolso => q.Where(s => s.Category.Tipo == TipoCategoria.Receita || s.Category.Tipo == TipoCategoria.Ambas),
            _ => q
        };

        return await q.OrderBy(s => s.Category.Nome).ThenBy(s => s.Nome)
            .Select(s => new SubcategoryOption(s.Id, s.Category.Nome, s.Nome))
            .ToListAsync(ct);
    }

    public async Task<Subcategory> AddAsync(Subcategory subcategory, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Subcategories.Add(subcategory);
        await db.SaveChangesAsync(ct);
        return subcategory;
    }

    public async Task UpdateAsync(Subcategory subcategory, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the detached entity and marks it modified, so every column is written
        // rather than only the changed ones.
        db.Subcategories.Update(subcategory);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A missing id leaves the database untouched.
        var sub = await db.Subcategories.FindAsync([id], ct);
        if (sub is not null)
        {
            db.Subcategories.Remove(sub);
            await db.SaveChangesAsync(ct);
        }
    }
}
