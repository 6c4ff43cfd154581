using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Core.Services;

public interface ICategoryQuickCreateService
{
    /// <summary>
    /// Cria Categoria + Subcategoria se algum dos lados não existir; devolve a opção resultante.
    /// </summary>
    Task<SubcategoryOption> CreateAsync(string categoriaNome, string subcategoriaNome, TipoMovimento tipoMovimento, CancellationToken ct = default);
}
