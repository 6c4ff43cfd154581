/*
 * Reads and writes accounts, each call on its own short-lived context from the factory, so no
 * tracked state is shared between calls. Reads are untracked, and lists are ordered by name.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

public class AccountRepository : IAccountRepository
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    public AccountRepository(IDbContextFactory<FinancasDbContext> factory) { _factory = factory; }

    public async Task<IReadOnlyList<Account>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Accounts.AsNoTracking().OrderBy(a => a.Nome).ToListAsync(ct);
    }

    public async Task<Account?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    /// <summary>
    /// The same instance is returned, so an Id generated by the database is visible on it after the
    /// save.
    /// </summary>
    public async Task<Account> AddAsync(Account account, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Accounts.Add(account);
        await db.SaveChangesAsync(ct);
        return account;
    }

    public async Task UpdateAsync(Account account, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the detached account and marks it modified, so every column is written,
        // not only the changed ones.
        db.Accounts.Update(account);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An unknown id is a silent no-op.
        var account = await db.Accounts.FindAsync(new object[] { id }, ct);
        if (account != null)
        {
            db.Accounts.Remove(account);
            await db.SaveChangesAsync(ct);
        }
    }
}
