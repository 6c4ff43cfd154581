using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface ICreditCardRepository
{
    Task<IReadOnlyList<CreditCard>> GetAllAsync(CancellationToken ct = default);
    Task<CreditCard?> GetByAccountIdAsync(int accountId, CancellationToken ct = default);
    Task<CreditCard> AddAsync(CreditCard card, CancellationToken ct = default);
    Task UpdateAsync(CreditCard card, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
