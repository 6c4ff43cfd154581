using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface ISubcategoryRepository
{
    Task<IReadOnlyList<Subcategory>> GetByCategoryAsync(int categoryId, CancellationToken ct = default);

    /// <summary>Subcategorias compatíveis com movimentos do tipo indicado.</summary>
    Task<IReadOnlyList<SubcategoryOption>> GetOptionsForMovementTypeAsync(TipoMovimento tipo, CancellationToken ct = default);

    /// <summary>Todas as subcategorias com o par (Categoria, Subcategoria) para apresentar em listas sem agrupamento.</summary>
    Task<IReadOnlyList<SubcategoryOption>> GetAllOptionsAsync(CancellationToken ct = default);

    Task<Subcategory> AddAsync(Subcategory subcategory, CancellationToken ct = default);

    Task UpdateAsync(Subcategory subcategory, CancellationToken ct = default);

    Task DeleteAsync(int id, CancellationToken ct = default);
}
