namespace FinancasPessoais.Core.Repositories;

public interface IDesignacaoRepository
{
    Task<IReadOnlyList<string>> GetAllNamesAsync(CancellationToken ct = default);
    Task EnsureExistsAsync(string nome, CancellationToken ct = default);
}
