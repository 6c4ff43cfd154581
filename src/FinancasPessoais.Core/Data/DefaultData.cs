/*
 * Fills an empty database with a fixed set of expense and income categories and their
 * subcategories. SeedCategoriesIfEmpty passes both tables through AddCategory, which only stages
 * entities in the context, and a single SaveChanges at the end writes them all together.
 */
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Data;

public static class DefaultData
{
    /// <summary>
    /// Each entry is a category name plus its subcategory names; an empty array yields a category
    /// with none.
    /// </summary>
    private static readonly (string nome, string[] subs)[] Despesas =
    {
        ("Alimentação", new[] { "Supermercado", "Restaurantes", "Cafés" }),
        ("Transportes", new[] { "Combustível", "Transportes públicos", "Manutenção" }),
        ("Habitação", new[] { "Renda/Prestação", "Condomínio", "Eletricidade", "Água", "Gás", "Internet/TV" }),
        ("Saúde", new[] { "Farmácia", "Consultas", "Seguros" }),
        ("Educação", Array.Empty<string>()),
        ("Lazer", Array.Empty<string>()),
        ("Vestuário", Array.Empty<string>()),
        ("Impostos", Array.Empty<string>()),
        ("Outras despesas", Array.Empty<string>()),
    };

    private static readonly (string nome, string[] subs)[] Receitas =
    {
        ("Salário", Array.Empty<string>()),
        ("Subsídios", Array.Empty<string>()),
        ("Rendimentos", new[] { "Juros", "Dividendos", "Rendas" }),
        ("Reembolsos", Array.Empty<string>()),
        ("Outras receitas", Array.Empty<string>()),
    };

    /// <summary>Populate categories when no database existed. Returns true if seeded.</summary>
    public static bool SeedCategoriesIfEmpty(FinancasDbContext db)
    {
        // Any existing category, even a user-created one, skips seeding, so repeated calls never
        // duplicate the defaults.
        if (db.Categories.Any())
        {
            return false;
        }

        foreach (var (nome, subs) in Despesas)
        {
            AddCategory(db, nome, TipoCategoria.Despesa, subs);
        }

        foreach (var (nome, subs) in Receitas)
        {
            AddCategory(db, nome, TipoCategoria.Receita, subs);
        }

        // Nothing staged by AddCategory is persisted before this call.
        db.SaveChanges();
        return true;
    }

    private static void AddCategory(FinancasDbContext db, string nome, TipoCategoria tipo,
                                    string[] subs)
    {
        // Subcategories go into the parent's collection, so adding the category to the context
        // also adds them.
        var cat = new Category { Nome = nome, Tipo = tipo };
        foreach (var s in subs)
        {
            cat.Subcategories.Add(new Subcategory { Nome = s });
        }

        db.Categories.Add(cat);
    }
}
