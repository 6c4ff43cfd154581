/*
 * Manages the occurrences of recurring movements. It generates pending occurrences on a calendar
 * and reads them back for listings, forecasts and alerts. It also postpones, skips or confirms
 * single occurrences. Every public method opens and disposes its own context from the factory, so
 * no tracked state is shared between calls. Generation goes through GenerateForAsync, which is
 * called once per active movement before a single save. Confirmation runs in a transaction that
 * creates the real movement or movements, links them to the occurrence and can end the recurring
 * movement once its limit is reached.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

public class RecurringOccurrenceService : IRecurringOccurrenceService
{
    /// <summary>
    /// Each method creates a fresh short-lived context from this factory, so the service holds no
    /// entities between calls.
    /// </summary>
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public RecurringOccurrenceService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task GenerateUpcomingAsync(DateOnly upTo, CancellationToken ct = default)
    {
        // All new occurrences are added to this one context and saved together at the end; an
        // exception before the save leaves nothing written.
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ativas = await db.RecurringMovements
            .Where(r => r.Estado == EstadoRecorrencia.Ativo).ToListAsync(ct);
        foreach (var r in ativas)
            await GenerateForAsync(db, r, upTo, ct);
        await db.SaveChangesAsync(ct);
    }

    // TODAS as ocorrências em aberto (Pendente/Adiado) até uma data dada, de todos os movimentos.
    public async Task<IReadOnlyList<RecurringOccurrence>> GetOpenUpToAsync(DateOnly ate, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Read-only query. The Include chain loads account, subcategory and category for display.
        // There is no lower date bound, so overdue open occurrences are included.
        return await db.RecurringOccurrences.AsNoTracking()
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Account)
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Subcategory).ThenInclude(s => s!.Category)
            .Where(o => (o.Estado == EstadoOcorrencia.Pendente || o.Estado == EstadoOcorrencia.Adiado)
                        && o.DataPrevista <= ate)
            .OrderBy(o => o.DataPrevista).ToListAsync(ct);
    }

    // Para a previsão: gera ocorrências até ao horizonte (garantindo pelo menos uma em aberto por
    // movimento) e devolve a PRÓXIMA por movimento — NÃO só as do período; um movimento que vença
    // para lá do período conta para o estado/previsão.
    public async Task<IReadOnlyList<RecurringOccurrence>> GetNextOpenPerMovementAsync(DateOnly horizon, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ativas = await db.RecurringMovements
            .Where(r => r.Estado == EstadoRecorrencia.Ativo).ToListAsync(ct);
        foreach (var r in ativas)
            await GenerateForAsync(db, r, horizon, ct, ensureAtLeastOneOpen: true);
        await db.SaveChangesAsync(ct);

        // The filter keeps open occurrences of every movement that is not Terminado. That includes
        // movements that are not Ativo and so were not regenerated above.
        var open = await db.RecurringOccurrences.AsNoTracking()
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Account)
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Subcategory).ThenInclude(s => s!.Category)
            .Where(o => (o.Estado == EstadoOcorrencia.Pendente || o.Estado == EstadoOcorrencia.Adiado)
                        && o.RecurringMovement.Estado != EstadoRecorrencia.Terminado)
            .OrderBy(o => o.DataPrevista).ToListAsync(ct);

        // The list is already sorted by date, and GroupBy keeps that order inside each group, so
        // First is each movement's earliest open occurrence. The result is then re-sorted by date
        // across movements.
        return open.GroupBy(o => o.RecurringMovementId).Select(g => g.First())
                   .OrderBy(o => o.DataPrevista).ToList();
    }

    public async Task<IReadOnlyList<RecurringOccurrence>> GetPendingAsync(DateOnly desde, DateOnly ate, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.RecurringOccurrences.AsNoTracking()
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Account)
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Subcategory).ThenInclude(s => s!.Category)
            .Where(o => o.Estado == EstadoOcorrencia.Pendente
                        && o.DataPrevista >= desde && o.DataPrevista <= ate)
            .OrderBy(o => o.DataPrevista).ToListAsync(ct);
    }

    // Todas as ocorrências do período, qualquer que seja o estado.
    public async Task<IReadOnlyList<RecurringOccurrence>> GetForPeriodAsync(DateOnly desde, DateOnly ate, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.RecurringOccurrences.AsNoTracking()
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Account)
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Subcategory).ThenInclude(s => s!.Category)
            .Where(o => o.DataPrevista >= desde && o.DataPrevista <= ate)
            .OrderBy(o => o.DataPrevista).ThenBy(o => o.Estado).ToListAsync(ct);
    }

    // Avisos: ocorrências Pendentes de hoje em diante (até 60 dias) cuja data cai dentro dos
    // dias de aviso do movimento (AvisoDiasAntes > 0).
    public async Task<IReadOnlyList<RecurringOccurrence>> GetAlertsAsync(DateOnly today, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The 60-day horizon bounds the query, so a warning window longer than 60 days is cut at
        // 60.
        var horizon = today.AddDays(60);
        var proximas = await db.RecurringOccurrences.AsNoTracking()
            .Include(o => o.RecurringMovement).ThenInclude(r => r!.Account)
            .Where(o => o.Estado == EstadoOcorrencia.Pendente && o.DataPrevista >= today
                        && o.DataPrevista <= horizon)
            .OrderBy(o => o.DataPrevista).ToListAsync(ct);
        // The per-movement window is applied in memory. For example, an occurrence 5 days ahead is
        // returned when AvisoDiasAntes is 7 (5 <= 7) but not when it is 3.
        return proximas
            .Where(o => o.RecurringMovement is { AvisoDiasAntes: > 0 }
                        && o.DataPrevista.DayNumber - today.DayNumber <= o.RecurringMovement.AvisoDiasAntes)
            .ToList();
    }

    // Adiar/Saltar (confirmar é noutro lado): altera data ou estado.
    public async Task<PostponeResult> PostponeAsync(int occurrenceId, DateOnly novaData, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // FindAsync returns a tracked entity, so the changes below are saved by SaveChangesAsync.
        // A missing occurrence and one that is not open both give NaoEncontrada.
        var occ = await db.RecurringOccurrences.FindAsync(new object[] { occurrenceId }, ct);
        if (occ is null || !occ.EstaAberta)
            return PostponeResult.NaoEncontrada;

        // Any other occurrence of the same movement on the target date blocks the move, whatever
        // its state. The occurrence itself is excluded, so passing its current date succeeds.
        var duplicada = await db.RecurringOccurrences.AnyAsync(o =>
            o.RecurringMovementId == occ.RecurringMovementId &&
            o.DataPrevista == novaData &&
            o.Id != occ.Id, ct);
        if (duplicada)
            return PostponeResult.DataOcupada;

        occ.DataPrevista = novaData;
        // The state becomes Adiado even if the date did not change.
        occ.Estado = EstadoOcorrencia.Adiado;
        await db.SaveChangesAsync(ct);
        return PostponeResult.Sucesso;
    }

    /// <summary>
    /// Does nothing, and reports nothing, when the occurrence is missing or not open.
    /// </summary>
    public async Task SkipAsync(int occurrenceId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var occ = await db.RecurringOccurrences.FindAsync(new object[] { occurrenceId }, ct);
        if (occ is not null && occ.EstaAberta)
        {
            occ.Estado = EstadoOcorrencia.Saltado;
            await db.SaveChangesAsync(ct);
        }
    }

    // Gera ocorrências até upTo a seguir à última existente; não altera as que já existem.
    // ensureAtLeastOneOpen: gera TAMBÉM a primeira ocorrência aberta que ainda não exista, mesmo
    // além do horizonte — assim um movimento que vença num mês distante aparece na previsão.
    private static async Task GenerateForAsync(
        FinancasDbContext db, RecurringMovement r, DateOnly upTo, CancellationToken ct,
        bool ensureAtLeastOneOpen = false)
    {
        // Loads every occurrence of the movement, tracked. New ones are also appended to this
        // list, which the open-occurrence check in the loop relies on.
        var existing = await db.RecurringOccurrences
            .Where(o => o.RecurringMovementId == r.Id)
            .ToListAsync(ct);

        // A null limit or end date means unbounded. count includes occurrences in every state, so
        // skipped and confirmed ones use up the limit.
        int max = r.NumOcorrencias ?? int.MaxValue;
        var fim = r.DataFim ?? DateOnly.MaxValue;
        int count = existing.Count;
        // As datas seguem o calendário a partir de DataInicio (n períodos depois), não a última
        // ocorrência: uma ocorrência adiada não desloca as seguintes e o dia 31 volta em cada mês.
        int n = 0;
        DateOnly current = r.DataInicio;
        // With no occurrences, ultima is null and the lifted comparison is false, so current stays
        // at DataInicio. Otherwise current advances past the latest date. A postponement to a
        // later date therefore also passes over the calendar dates before it.
        DateOnly? ultima = existing.Count == 0 ? null : existing.Max(o => o.DataPrevista);
        while (current <= ultima) current = NextDate(r.DataInicio, r.Periodicidade, ++n);

        // Generation stops past fim (inclusive) or at max. Beyond upTo it continues only while no
        // Pendente or Adiado occurrence exists. Because each new one is added to existing, at most
        // one occurrence is created past the horizon.
        while (current <= fim && count < max
               && (current <= upTo || (ensureAtLeastOneOpen
                   && !existing.Any(o => o.Estado == EstadoOcorrencia.Pendente || o.Estado == EstadoOcorrencia.Adiado))))
        {
            var nova = new RecurringOccurrence
            {
                RecurringMovementId = r.Id,
                DataPrevista = current,
                Estado = EstadoOcorrencia.Pendente
            };
            db.RecurringOccurrences.Add(nova);
            existing.Add(nova);
            count++;
            current = NextDate(r.DataInicio, r.Periodicidade, ++n);
        }
    }

    // Confirma a ocorrência e GERA o movimento REAL. Movimento NÃO-transferência: cria UM lançamento
    // na conta e liga a sub-categoria via MovementSplit. TRANSFERÊNCIA: cria DOIS movimentos
    // ligados (Transfer MovementIn↔MovementOut); o tipo de cada um segue a natureza da sua conta
    // (ativo ou passivo).
    public async Task ConfirmAsync(int occurrenceId, DateOnly? dataEfetiva = null, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Several SaveChanges calls below happen inside this transaction and become permanent only
        // at the commit. An early return disposes it uncommitted.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var occ = await db.RecurringOccurrences
            .Include(o => o.RecurringMovement)
            .FirstOrDefaultAsync(o => o.Id == occurrenceId, ct);
        if (occ is null || !occ.EstaAberta) return;

        var rec = occ.RecurringMovement!;
        // Without an explicit effective date, the planned date is used.
        var data = dataEfetiva ?? occ.DataPrevista;
        int movementId;

        // Only a transfer with a destination account creates two movements. A Transferencia
        // without ContaDestinoId falls to the single-movement branch with Tipo Transferencia.
        if (rec.Tipo == TipoMovimento.Transferencia && rec.ContaDestinoId is int destinoId)
        {
            var contas = await db.Accounts.AsNoTracking()
                .Where(a => a.Id == rec.AccountId || a.Id == destinoId)
                .Select(a => new { a.Id, a.Tipo }).ToListAsync(ct);
            // An account that is not found counts as not a liability. The origin gets Saida, or
            // Entrada if it is a liability; the destination gets Entrada, or Saida if it is a
            // liability.
            var origemP = contas.FirstOrDefault(t => t.Id == rec.AccountId)?.Tipo.EhPassivo() == true;
            var destinoP = contas.FirstOrDefault(t => t.Id == destinoId)?.Tipo.EhPassivo() == true;

            var saida = new Movement
            {
                AccountId = rec.AccountId,
                Tipo = origemP ? TipoMovimento.Entrada : TipoMovimento.Saida,
                Data = data, Valor = rec.Valor, Descricao = rec.Descricao
            };
            var entrada = new Movement
            {
                AccountId = destinoId,
                Tipo = destinoP ? TipoMovimento.Saida : TipoMovimento.Entrada,
                Data = data, Valor = rec.Valor, Descricao = rec.Descricao
            };
            db.Movements.Add(saida);
            db.Movements.Add(entrada);
            // This save assigns the generated Ids that the Transfer row needs.
            await db.SaveChangesAsync(ct);
            db.Transfers.Add(new Transfer { MovementOutId = saida.Id, MovementInId = entrada.Id });
            await db.SaveChangesAsync(ct);
            // The occurrence is linked to the outgoing movement of the pair.
            movementId = saida.Id;
        }
        else
        {
            var m = new Movement
            {
                AccountId = rec.AccountId,
                Tipo = rec.Tipo,
                Data = data, Valor = rec.Valor, Descricao = rec.Descricao
            };
            db.Movements.Add(m);
            // Saved first so that m.Id exists for the split.
            await db.SaveChangesAsync(ct);

            if (rec.SubcategoryId is int subId)
            {
                // A single split carries the full movement value.
                db.MovementSplits.Add(new MovementSplit
                {
                    MovementId = m.Id,
                    SubcategoryId = subId,
                    Valor = m.Valor
                });
                await db.SaveChangesAsync(ct);
            }
            movementId = m.Id;
        }

        occ.Estado = EstadoOcorrencia.Confirmado;
        occ.MovementId = movementId;
        occ.DataEfetiva = data;
        await db.SaveChangesAsync(ct);

        // N ocorrências: ao confirmar, se atingiu o limite, termina o movimento.
        // Sem limite (null), é recorrência para sempre — sem efeito.
        if (rec.NumOcorrencias is int n)
        {
            // Counts Confirmado and Saltado, including the occurrence just saved as Confirmado.
            // For example, with NumOcorrencias 3 and two already done, confirming the third gives
            // 3 >= 3 and ends the movement.
            int confirmadas = await db.RecurringOccurrences.CountAsync(o =>
                o.RecurringMovementId == rec.Id
                && (o.Estado == EstadoOcorrencia.Confirmado || o.Estado == EstadoOcorrencia.Saltado), ct);
            if (confirmadas >= n)
            {
                // rec was loaded through Include on a tracked query, so this change is saved.
                rec.Estado = EstadoRecorrencia.Terminado;
                await db.SaveChangesAsync(ct);
            }
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Computes the date n periods after the start instead of stepping from the previous date.
    /// AddMonths clamps to the month's last day, so a start on the 31st gives the 28th or 29th in
    /// February and the 31st again in March. Custom and unknown values step by days.
    /// </summary>
    private static DateOnly NextDate(DateOnly inicio, Periodicidade p, int n) => p switch
    {
        Periodicidade.Diaria     => inicio.AddDays(n),
        Periodicidade.Semanal    => inicio.AddDays(7 * n),
        Periodicidade.Quinzenal  => inicio.AddDays(14 * n),
        Periodicidade.Mensal     => inicio.AddMonths(n),
        Periodicidade.Trimestral => inicio.AddMonths(3 * n),
        Periodicidade.Semestral  => inicio.AddMonths(6 * n),
        Periodicidade.Anual      => inicio.AddYears(n),
        Periodicidade.Custom     => inicio.AddDays(n),
        _                        => inicio.AddDays(n)
    };
}
