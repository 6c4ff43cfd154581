using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface ICreditCardRepository
{
    Task<IReadOnlyList<CreditCard>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Cartão associado à conta. Null se a conta não é CartaoCredito ou não tem card associado.</summary>
    Task<CreditCard?> GetByAccountIdAsync(int accountId, CancellationToken ct = default);

    Task<CreditCard> AddAsync(CreditCard card, CancellationToken ct = default);

    /// <summary>Atualiza limite, dias e flags. Não toca em saldo (vive na Account).</summary>
    Task UpdateAsync(CreditCard card, CancellationToken ct = default);

    /// <summary>Remove sem verificar dependências; o caller é responsável.</summary>
    Task DeleteAsync(int id, CancellationToken ct = default);
}
