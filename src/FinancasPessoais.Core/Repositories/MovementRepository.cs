/*
 * Reads and writes financial movements through Entity Framework Core, creating a fresh DbContext
 * from the injected factory on every call. Reads eager-load each movement's account and its splits
 * with subcategory and category. They then mark every movement that is a leg of a Transfer row
 * with its direction. Writes run inside a database transaction: the movement is saved first so it
 * has an Id, then its splits are created, and a split that targets another account also produces a
 * counterpart movement on that account. Deletion follows transfers, split counterparts and credit
 * payments so that related rows go together.
 */
using Microsoft.EntityFrameworkCore;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public class MovementRepository : IMovementRepository
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked entities
    /// survive between calls.
    /// </summary>
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public MovementRepository(IDbContextFactory<FinancasDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// With a null filter every movement is returned; results are ordered newest date first, with
    /// ties broken by the higher Id.
    /// </summary>
    public async Task<IReadOnlyList<Movement>> GetAsync(MovementFilter? filter = null, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var q = db.Movements.AsNoTracking()
            .Include(m => m.Account)
            .Include(m => m.Splits).ThenInclude(s => s.Subcategory).ThenInclude(sc => sc.Category)
            .AsQueryable();

        if (filter is not null)
        {
            // Both date bounds are inclusive.
            if (filter.DesdeData is { } desde) q = q.Where(m => m.Data >= desde);
            if (filter.AteData is { } ate) q = q.Where(m => m.Data <= ate);
            if (filter.AccountId is { } accId) q = q.Where(m => m.AccountId == accId);
            if (filter.Tipo is { } tipo)
            {
                // The requested type is expanded in memory to every TipoMovimento value for which
                // Corresponde(tipo) is true, then matched as a list; if none match, the list is
                // empty and nothing is returned.
                var tipos = Enum.GetValues<TipoMovimento>().Where(t => t.Corresponde(tipo)).ToList();
                q = q.Where(m => tipos.Contains(m.Tipo));
            }
            if (!string.IsNullOrWhiteSpace(filter.Pesquisa))
            {
                // The trimmed term is wrapped in % for a substring LIKE, so "  renda " matches any
                // description containing "renda".
                var p = filter.Pesquisa.Trim();
                q = q.Where(m => EF.Functions.Like(m.Descricao, $"%{p}%"));
            }
            // Keeps movements with at least one split in that subcategory.
            if (filter.SubcategoryId is { } subId)
                q = q.Where(m => m.Splits.Any(s => s.SubcategoryId == subId));
        }

        var items = await q.OrderByDescending(m => m.Data).ThenByDescending(m => m.Id).ToListAsync(ct);
        // TransferLeg is set on the materialized objects, so annotation must follow ToListAsync.
        await AnnotateTransferLegsAsync(db, items, ct);
        return items;
    }

    public async Task<Movement?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var movement = await db.Movements.AsNoTracking()
            .Include(m => m.Account)
            .Include(m => m.Splits).ThenInclude(s => s.Subcategory).ThenInclude(sc => sc.Category)
            .FirstOrDefaultAsync(m => m.Id == id, ct);
        if (movement is not null)
            await AnnotateTransferLegsAsync(db, new[] { movement }, ct);
        return movement;
    }

    /// <summary>
    /// Loads, in one query, every Transfer row touching any of the given ids and maps each id to
    /// Out or In. Movements not found in the map keep their existing TransferLeg; if an id appears
    /// in several rows, the last assignment wins.
    /// </summary>
    private static async Task AnnotateTransferLegsAsync(
        FinancasDbContext db, IReadOnlyList<Movement> movements, CancellationToken ct)
    {
        if (movements.Count == 0) return;
        var ids = movements.Select(m => m.Id).ToList();
        var rows = await db.Transfers.AsNoTracking()
            .Where(t => ids.Contains(t.MovementOutId) || ids.Contains(t.MovementInId))
            .Select(t => new { t.MovementOutId, t.MovementInId })
            .ToListAsync(ct);
        var direction = new Dictionary<int, TransferDirection>();
        foreach (var r in rows)
        {
            direction[r.MovementOutId] = TransferDirection.Out;
            direction[r.MovementInId] = TransferDirection.In;
        }
        foreach (var m in movements)
            if (direction.TryGetValue(m.Id, out var d)) m.TransferLeg = d;
    }

    /// <summary>
    /// The first SaveChanges gives the movement its generated Id, which the splits need as
    /// MovementId; if split creation throws, the uncommitted transaction is rolled back on
    /// disposal.
    /// </summary>
    public async Task<Movement> AddAsync(Movement movement, IReadOnlyList<MovementSplitInput> splits, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        db.Movements.Add(movement);
        await db.SaveChangesAsync(ct);

        await CreateSplitsAsync(db, movement, splits, ct);

        await tx.CommitAsync(ct);
        return movement;
    }

    public async Task UpdateAsync(Movement movement, IReadOnlyList<MovementSplitInput> splits, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Apaga splits antigos e contra-débitos de transferência
        movement.Splits.Clear();
        // Clearing Splits keeps Update from attaching the old split graph; the stored split rows
        // and their counterpart movements are deleted next, before the new splits are created.
        db.Movements.Update(movement);
        await db.SaveChangesAsync(ct);

        await RemoveSplitsAndCounterpartsAsync(db, movement.Id, ct);
        await CreateSplitsAsync(db, movement, splits, ct);

        await tx.CommitAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Caso 1: apagar um dos movimentos de uma transferência entre contas
        var transfer = await db.Transfers
            .FirstOrDefaultAsync(t => t.MovementOutId == id || t.MovementInId == id, ct);

        if (transfer is not null)
        {
            // Whichever leg id is passed, both legs are deleted; the Transfer row is removed and
            // saved before the movements it points to.
            var legIds = new[] { transfer.MovementOutId, transfer.MovementInId };
            db.Transfers.Remove(transfer);
            await db.SaveChangesAsync(ct);
            var legs = await db.Movements.Where(m => legIds.Contains(m.Id)).ToListAsync(ct);
            db.Movements.RemoveRange(legs);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return;
        }

        // Caso 2: se for um contra-débito de um split, apaga o movimento principal
        var spl = await db.MovementSplits
            .FirstOrDefaultAsync(s => s.CounterpartMovementId == id, ct);
        // If the id belongs to a split's counterpart, the owning movement becomes the target. For
        // example, deleting counterpart 57 of a split on movement 40 deletes 40, all its splits
        // and every counterpart, including 57.
        var targetId = spl?.MovementId ?? id;

        var movement = await db.Movements.FindAsync(new object[] { targetId }, ct);
        // An unknown id ends quietly with an empty commit and no error.
        if (movement is null) { await tx.CommitAsync(ct); return; }

        // Desfaz o efeito na dívida: se o movimento gerou uma prestação (CreditPayment),
        // devolve o PrazoMeses e a data da próxima prestação anteriores e apaga a prestação.
        var payment = await db.CreditPayments.FirstOrDefaultAsync(p => p.MovementId == targetId, ct);
        if (payment is not null)
        {
            var facility = await db.CreditFacilities.FindAsync(new object[] { payment.CreditFacilityId }, ct);
            if (facility is not null)
            {
                // Restores the facility's term and next payment date to the values recorded on the
                // payment before it was applied; the payment row is then removed.
                facility.PrazoMeses = payment.PrazoMesesAntes;
                facility.DataProximaPrestacao = payment.DataProximaAntes;
            }
            db.CreditPayments.Remove(payment);
            await db.SaveChangesAsync(ct);
        }

        // Remove os contra-débitos das transferências
        await RemoveSplitsAndCounterpartsAsync(db, targetId, ct);

        // Remove o movimento principal
        db.Movements.Remove(movement);
        // The main movement is removed only after its splits and counterparts are gone.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// An empty split list is a no-op. Destination account types are loaded once for all distinct
    /// target accounts rather than once per split.
    /// </summary>
    private static async Task CreateSplitsAsync(FinancasDbContext db, Movement movement, IReadOnlyList<MovementSplitInput> splits, CancellationToken ct)
    {
        if (splits.Count == 0) return;
        var destIds = splits.Where(s => s.TransferToAccountId is int).Select(s => s.TransferToAccountId!.Value).Distinct().ToList();
        var destTipo = new Dictionary<int, bool>();
        if (destIds.Count > 0)
        {
            var accs = await db.Accounts.AsNoTracking()
                .Where(a => destIds.Contains(a.Id))
                .Select(a => new { a.Id, a.Tipo })
                .ToListAsync(ct);
            foreach (var a in accs) destTipo[a.Id] = a.Tipo.EhPassivo();
        }

        foreach (var s in splits)
        {
            if (s.TransferToAccountId is { } destAcc)
            {
                // A liability destination receives a Saida, and any other destination receives an
                // Entrada. A destination missing from Accounts counts as non-liability. The
                // counterpart copies the date and description from the movement and the value from
                // the split.
                var oppositeIsCredit = destTipo.TryGetValue(destAcc, out var passivo) && passivo;
                var counter = new Movement
                {
                    AccountId = destAcc,
                    Tipo = oppositeIsCredit ? TipoMovimento.Saida : TipoMovimento.Entrada,
                    Data = movement.Data,
                    Valor = s.Valor,
                    Descricao = movement.Descricao
                };
                db.Movements.Add(counter);
                // Saving each counterpart immediately gives it the Id that the split stores in
                // CounterpartMovementId.
                await db.SaveChangesAsync(ct);

                db.MovementSplits.Add(new MovementSplit
                {
                    MovementId = movement.Id,
                    TransferToAccountId = destAcc,
                    CounterpartMovementId = counter.Id,
                    Valor = s.Valor
                });
                continue;
            }

            // A split without a target account is an ordinary categorized split.
            db.MovementSplits.Add(new MovementSplit
            {
                MovementId = movement.Id,
                SubcategoryId = s.SubcategoryId,
                Valor = s.Valor
            });
        }
        // Saves the remaining split rows in one batch.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Splits are deleted and saved before their counterpart movements, because each split holds
    /// its counterpart's Id.
    /// </summary>
    private static async Task RemoveSplitsAndCounterpartsAsync(FinancasDbContext db, int movementId, CancellationToken ct)
    {
        var splits = await db.MovementSplits.Where(s => s.MovementId == movementId).ToListAsync(ct);
        if (splits.Count == 0) return;

        // Counterpart ids are collected before the splits are removed from the context.
        var counterpartIds = splits.Where(s => s.CounterpartMovementId is int).Select(s => s.CounterpartMovementId!.Value).ToList();
        db.MovementSplits.RemoveRange(splits);
        await db.SaveChangesAsync(ct);

        if (counterpartIds.Count > 0)
        {
            var cps = await db.Movements.Where(m => counterpartIds.Contains(m.Id)).ToListAsync(ct);
            db.Movements.RemoveRange(cps);
            await db.SaveChangesAsync(ct);
        }
    }
}
