/*
 * Reads and writes credit card rows through Entity Framework Core. Each method opens its own
 * context from the injected factory and disposes it before returning, so no tracked state survives
 * between calls.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

public class CreditCardRepository : ICreditCardRepository
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    public CreditCardRepository(IDbContextFactory<FinancasDbContext> factory) { _factory = factory; }

    public async Task<IReadOnlyList<CreditCard>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Account comes back with each card in the same query. The results are untracked, so
        // editing them saves nothing until they are passed to UpdateAsync.
        return await db.CreditCards.AsNoTracking().Include(c => c.Account).ToListAsync(ct);
    }

    public async Task<CreditCard?> GetByAccountIdAsync(int accountId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns null when the account has no card. If several cards match, which one comes back
        // is not fixed, because no ordering is applied.
        return await db.CreditCards.AsNoTracking().FirstOrDefaultAsync(c => c.AccountId == accountId, ct);
    }

    public async Task<CreditCard> AddAsync(CreditCard card, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.CreditCards.Add(card);
        await db.SaveChangesAsync(ct);
        return card;
    }

    public async Task UpdateAsync(CreditCard card, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update marks the card and any attached navigations, such as Account, as modified, so
        // every column is written. A card whose key is still unset is inserted instead.
        db.CreditCards.Update(card);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var card = await db.CreditCards.FindAsync(new object[] { id }, ct);
        if (card != null)
        {
            db.CreditCards.Remove(card);
            await db.SaveChangesAsync(ct);
        }
    }
}
