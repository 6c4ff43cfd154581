/*
 * Stores credit facilities the same way as the card repository: one short-lived context per call,
 * and untracked reads. It also has a targeted setter that changes only the next installment date.
 * That setter loads the tracked row by key, changes one property and saves, so only that column is
 * updated.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

public class CreditFacilityRepository : ICreditFacilityRepository
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    public CreditFacilityRepository(IDbContextFactory<FinancasDbContext> factory) { _factory = factory; }

    public async Task<IReadOnlyList<CreditFacility>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.CreditFacilities.AsNoTracking().Include(c => c.Account).ToListAsync(ct);
    }

    public async Task<CreditFacility?> GetByAccountIdAsync(int accountId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Gives null when no facility points at the account. No ordering is applied, so with
        // duplicates the row picked is not fixed.
        return await db.CreditFacilities.AsNoTracking().FirstOrDefaultAsync(c => c.AccountId == accountId, ct);
    }

    public async Task SetNextPaymentDateAsync(int facilityId, DateOnly data, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var entity = await db.CreditFacilities.FindAsync(new object[] { facilityId }, ct);
        // An unknown facilityId is a silent no-op; callers get no signal that nothing was saved.
        if (entity != null)
        {
            // Find returned a tracked entity, so change detection sees this assignment and
            // SaveChanges issues an update for this property alone.
            entity.DataProximaPrestacao = data;
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task<CreditFacility> AddAsync(CreditFacility facility, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.CreditFacilities.Add(facility);
        await db.SaveChangesAsync(ct);
        return facility;
    }

    public async Task UpdateAsync(CreditFacility facility, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.CreditFacilities.Update(facility);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Find looks the row up by primary key before removal, so a missing id skips SaveChanges
        // instead of throwing.
        var entity = await db.CreditFacilities.FindAsync(new object[] { id }, ct);
        if (entity != null)
        {
            db.CreditFacilities.Remove(entity);
            await db.SaveChangesAsync(ct);
        }
    }
}
