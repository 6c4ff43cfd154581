namespace FinancasPessoais.Core.Repositories;

/// <summary>
/// Registo de designações (nomes de pessoas/casal/casa/etc.). Cada movimento pode carregar uma designação
/// em texto livre (<c>Movement.Descricao</c>); esta tabela guarda os nomes que já foram usados, para
/// popular autocompletes e permitir análise por designação nos relatórios.
/// </summary>
public interface IDesignacaoRepository
{
    /// <summary>Devolve todas as designações registadas. Filtração fica para o caller.</summary>
    Task<IReadOnlyList<string>> GetAllNamesAsync(CancellationToken ct = default);

    /// <summary>Idempotente: garante que a designação existe. Se já existe, no-op; se não, insere.</summary>
    Task EnsureExistsAsync(string nome, CancellationToken ct = default);
}
