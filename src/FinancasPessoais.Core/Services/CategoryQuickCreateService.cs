/*
 * Creates a subcategory on demand, reusing a category with the same name or creating one whose
 * type is inferred from the movement type, and returns the result as a SubcategoryOption. All of
 * this runs in one context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Core.Services;

public class CategoryQuickCreateService : ICategoryQuickCreateService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public CategoryQuickCreateService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task<SubcategoryOption> CreateAsync(string categoriaNome, string subcategoriaNome,
        TipoMovimento tipoMovimento, CancellationToken ct = default)
    {
        var nomeCat = (categoriaNome ?? string.Empty).Trim();
        var nomeSub = (subcategoriaNome ?? string.Empty).Trim();
        if (nomeCat.Length == 0) throw new ArgumentException("O nome da categoria não pode ser vazio.");
        if (nomeSub.Length == 0) throw new ArgumentException("O nome da subcategoria não pode ser vazio.");

        await using var db = await _factory.CreateDbContextAsync(ct);

        // All categories are loaded and matched in memory with a case-insensitive ordinal
        // comparison, so "casa" finds "Casa"; inactive categories match too.
        var categoria = (await db.Categories.ToListAsync(ct))
            .FirstOrDefault(c => string.Equals(c.Nome, nomeCat, StringComparison.OrdinalIgnoreCase));
        if (categoria is null)
        {
            categoria = new Category { Nome = nomeCat, Tipo = TipoCategoriaFor(tipoMovimento) };
            db.Categories.Add(categoria);
            // Saved before the subcategory so the generated Id exists to assign to CategoryId.
            await db.SaveChangesAsync(ct);
        }

        // A new subcategory is added on every valid call, even when the name already exists under
        // that category.
        var sub = new Subcategory { CategoryId = categoria.Id, Nome = nomeSub };
        db.Subcategories.Add(sub);
        await db.SaveChangesAsync(ct);

        // Uses the stored category name, which may differ in case from the input.
        return new SubcategoryOption(sub.Id, categoria.Nome, sub.Nome);
    }

    private static TipoCategoria TipoCategoriaFor(TipoMovimento tipo) => tipo switch
    {
        TipoMovimento.Entrada or TipoMovimento.Reembolso => TipoCategoria.Receita,
        TipoMovimento.Saida or TipoMovimento.CompraCartao => TipoCategoria.Despesa,
        _ => TipoCategoria.Ambas
    };
}
