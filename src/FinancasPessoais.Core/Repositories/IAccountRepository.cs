/*
 * Asynchronous account operations: list all, fetch by id with a nullable result, add and return
 * the Account, update, and delete by id.
 */
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface IAccountRepository
{
    Task<IReadOnlyList<Account>> GetAllAsync(CancellationToken ct = default);

    Task<Account?> GetByIdAsync(int id, CancellationToken ct = default);

    Task<Account> AddAsync(Account account, CancellationToken ct = default);

    Task UpdateAsync(Account account, CancellationToken ct = default);

    Task DeleteAsync(int id, CancellationToken ct = default);
}
