using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface ICategoryRepository
{
    Task<IReadOnlyList<Category>> GetAllAsync(CancellationToken ct = default);

    Task<Category?> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Cria uma categoria nova (id=0).</summary>
    Task<Category> AddAsync(Category category, CancellationToken ct = default);

    /// <summary>Atualiza nome/tipo/cor/ícone de uma categoria existente.</summary>
    Task UpdateAsync(Category category, CancellationToken ct = default);

    /// <summary>Remove a categoria e, em cascata, as suas subcategorias.</summary>
    Task DeleteAsync(int id, CancellationToken ct = default);
}
