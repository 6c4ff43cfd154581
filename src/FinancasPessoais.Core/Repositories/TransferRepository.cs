/*
 * Keeps account-to-account transfers as two movements plus a linking Transfer row, with every
 * method opening and disposing its own context from the injected factory. Creation and update
 * reject equal accounts and non-positive amounts, check whether each account is a liability, and
 * set each leg's direction from that inside one database transaction. Lookup finds a transfer from
 * either leg's movement id. Deletion removes the link before the legs and commits only when the
 * transfer exists.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Repositories;

/// <summary>
/// Repositório de transferências entre contas. Cada transferência são dois movimentos gémeos
/// (Despesa na origem + Receita no destino) ligados por uma entrada de Transfer. Anular remove
/// tudo na mesma transacção: primeiro a ligação, depois as duas pernas.
/// </summary>
public class TransferRepository : ITransferRepository
{
    /// <summary>
    /// Contexts are created per call, so no tracked entities or open transactions are shared
    /// between calls or threads.
    /// </summary>
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    public TransferRepository(IDbContextFactory<FinancasDbContext> factory) { _factory = factory; }

    public async Task<Transfer> CreateAsync(
        int contaOrigemId, int contaDestinoId, decimal valor, DateOnly data,
        string descricao, string? notas = null, CancellationToken ct = default)
    {
        // Both checks run before any context is opened. Zero or negative amounts are rejected, so
        // direction is carried only by each leg's Tipo, never by the sign of Valor.
        if (contaOrigemId == contaDestinoId)
            throw new ArgumentException("Contas de origem e destino têm de ser diferentes.");
        if (valor <= 0)
            throw new ArgumentException("Valor da transferência tem de ser positivo.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Parentesco determina tipo da perna: saída de passivo = levantamento (recebe);
        // entrada em passivo = pagamento de cartão (paga). Activos: origem=Despesa, destino=Receita.
        var tipos = await db.Accounts.AsNoTracking()
            .Where(a => a.Id == contaOrigemId || a.Id == contaDestinoId)
            .Select(a => new { a.Id, a.Tipo }).ToListAsync(ct);
        // An id absent from the query gives null, and null == true is false, so a missing account
        // is handled like an asset. Example: asset origin and liability destination give origin
        // leg Saida and destination leg Saida; two assets give Saida then Entrada.
        var origemPassivo = tipos.FirstOrDefault(t => t.Id == contaOrigemId)?.Tipo.EhPassivo() == true;
        var destinoPassivo = tipos.FirstOrDefault(t => t.Id == contaDestinoId)?.Tipo.EhPassivo() == true;

        var saida = new Movement { AccountId = contaOrigemId, Tipo = origemPassivo ? TipoMovimento.Entrada : TipoMovimento.Saida, Data = data, Valor = valor, Descricao = descricao, Notas = notas };
        var entrada = new Movement { AccountId = contaDestinoId, Tipo = destinoPassivo ? TipoMovimento.Saida : TipoMovimento.Entrada, Data = data, Valor = valor, Descricao = descricao, Notas = notas };
        db.Movements.Add(saida); db.Movements.Add(entrada);
        // This first save makes the database assign saida.Id and entrada.Id, which the Transfer
        // built next needs as its foreign keys.
        await db.SaveChangesAsync(ct);

        var tr = new Transfer { MovementOutId = saida.Id, MovementInId = entrada.Id };
        db.Transfers.Add(tr);
        await db.SaveChangesAsync(ct);

        // If any step above throws, the transaction is disposed without commit and rolls back, so
        // neither the legs nor the link remain.
        await tx.CommitAsync(ct);
        return tr;
    }

    public async Task<Transfer?> GetByMovementIdAsync(int movementId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Matches on either leg, so callers can start from whichever movement they hold. Returns
        // null when the movement is not part of a transfer. Results are untracked, with both legs
        // loaded.
        return await db.Transfers.AsNoTracking()
            .Include(t => t.MovementOut)
            .Include(t => t.MovementIn)
            .FirstOrDefaultAsync(t => t.MovementOutId == movementId || t.MovementInId == movementId, ct);
    }

    public async Task UpdateAsync(
        int transferId, int contaOrigemId, int contaDestinoId, decimal valor, DateOnly data,
        string descricao, string? notas = null, CancellationToken ct = default)
    {
        if (contaOrigemId == contaDestinoId)
            throw new ArgumentException("Contas de origem e destino têm de ser diferentes.");
        if (valor <= 0)
            throw new ArgumentException("Valor da transferência tem de ser positivo.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // FindAsync returns tracked entities, so the property changes below are written by the
        // single SaveChangesAsync.
        var transfer = await db.Transfers.FindAsync(new object[] { transferId }, ct)
            ?? throw new InvalidOperationException($"Transferência {transferId} não encontrada.");
        var saida = await db.Movements.FindAsync(new object[] { transfer.MovementOutId }, ct);
        var entrada = await db.Movements.FindAsync(new object[] { transfer.MovementInId }, ct);
        if (saida == null || entrada == null) throw new InvalidOperationException("Pernas da transferência não encontradas.");

        // Como em CreateAsync: o tipo de cada perna segue a conta (passivo ou ativo) onde agora está.
        var tipos = await db.Accounts.AsNoTracking()
            .Where(a => a.Id == contaOrigemId || a.Id == contaDestinoId)
            .Select(a => new { a.Id, a.Tipo }).ToListAsync(ct);
        // Same rule as in CreateAsync: an unknown account id counts as non-liability. Types are
        // recomputed because either leg may have moved to a different kind of account.
        saida.Tipo = tipos.FirstOrDefault(t => t.Id == contaOrigemId)?.Tipo.EhPassivo() == true ? TipoMovimento.Entrada : TipoMovimento.Saida;
        entrada.Tipo = tipos.FirstOrDefault(t => t.Id == contaDestinoId)?.Tipo.EhPassivo() == true ? TipoMovimento.Saida : TipoMovimento.Entrada;
        saida.AccountId = contaOrigemId;
        saida.Valor = valor; saida.Data = data; saida.Descricao = descricao; saida.Notas = notas;
        entrada.AccountId = contaDestinoId;
        entrada.Valor = valor; entrada.Data = data; entrada.Descricao = descricao; entrada.Notas = notas;

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    public async Task DeleteAsync(int transferId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // An unknown id does nothing and throws nothing; the transaction is disposed uncommitted.
        var transfer = await db.Transfers.FindAsync(new object[] { transferId }, ct);
        if (transfer != null)
        {
            // 1) Primeiro a ligação; 2) depois as duas pernas, tudo na mesma transacção.
            var legIds = new[] { transfer.MovementOutId, transfer.MovementInId };
            db.Transfers.Remove(transfer);
            // The link row points at both legs, so it is removed and saved before them.
            await db.SaveChangesAsync(ct);
            // Legs are reloaded by the saved ids; an id with no row is simply absent from the list
            // and nothing is removed for it.
            var legs = await db.Movements.Where(m => legIds.Contains(m.Id)).ToListAsync(ct);
            db.Movements.RemoveRange(legs);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
    }
}
