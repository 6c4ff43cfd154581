/*
 * Reads and writes recurring movements through EF Core, opening a new context from the injected
 * factory for each call and disposing it when the call returns. Reads use no tracking, so the
 * returned entities are detached, and UpdateAsync reattaches a passed entity with Update before
 * saving.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

public class RecurringMovementRepository : IRecurringMovementRepository
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public RecurringMovementRepository(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<RecurringMovement>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Leaves out recurrences in state Terminado, orders by the state enum value and then by
        // description, and loads Subcategory together with its own Category.
        return await db.RecurringMovements.AsNoTracking()
            .Where(r => r.Estado != EstadoRecorrencia.Terminado)
            .Include(r => r.Account).Include(r => r.Category).Include(r => r.Subcategory).ThenInclude(s => s.Category)
            .OrderBy(r => r.Estado).ThenBy(r => r.Descricao)
            .ToListAsync(ct);
    }

    public async Task<RecurringMovement?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Unlike GetAllAsync, this neither loads Category directly nor filters out Terminado
        // entries, and it returns null when no row has the id.
        return await db.RecurringMovements.AsNoTracking()
            .Include(r => r.Account).Include(r => r.Subcategory).ThenInclude(s => s!.Category)
            .FirstOrDefaultAsync(r => r.Id == id, ct);
    }

    public async Task<RecurringMovement> AddAsync(RecurringMovement r, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.RecurringMovements.Add(r);
        await db.SaveChangesAsync(ct);
        return r;
    }

    public async Task UpdateAsync(RecurringMovement r, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.RecurringMovements.Update(r);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // FindAsync looks up by primary key, so a missing id makes the delete do nothing.
        var r = await db.RecurringMovements.FindAsync([id], ct);
        if (r is not null) { db.RecurringMovements.Remove(r); await db.SaveChangesAsync(ct); }
    }
}
