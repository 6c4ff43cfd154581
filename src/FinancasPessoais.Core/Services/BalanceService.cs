/*
 * Computes per-account balances and summaries from accounts, movements, transfers and pending
 * recurring occurrences read through a DbContext factory. Each public method opens its own
 * no-tracking context, loads rows into memory and aggregates them there, so calls share no state.
 * All balance arithmetic goes through SignedDelta, which turns a movement type and amount into a
 * raw change, and liability accounts are then shown with the sign flipped. The month-end forecast
 * adds pending occurrences to current balances. The availability summary groups the month's income
 * and expenses by category while excluding structural movements, and the history and net-worth
 * series replay movements in date order to build month-end balances.
 */
using Microsoft.EntityFrameworkCore;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

/// <summary>
/// Saldos por conta: situação atual, previsão para o fim do mês, disponibilidades do mês,
/// histórico mensal e património (ativos e passivos).
/// </summary>
public class BalanceService : IBalanceService
{
    /// <summary>
    /// A factory rather than one context, so each method call creates and disposes its own context.
    /// </summary>
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public BalanceService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    /// <summary>
    /// Groups active accounts by type with their balance and their change this month. Every
    /// movement of the account is summed whatever its date, so movements dated after today also
    /// count toward SaldoAtual.
    /// </summary>
    public async Task<SituacaoAtualSnapshot> GetSituacaoAtualAsync(DateOnly today, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var inicioMes = new DateOnly(today.Year, today.Month, 1);

        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Ativa)
            .OrderBy(a => a.Tipo).ThenBy(a => a.Nome)
            .ToListAsync(ct);

        // All movements are loaded, not just those of active accounts, and matched to each account
        // in memory.
        var movements = await db.Movements.AsNoTracking()
            .Select(m => new { m.AccountId, m.Tipo, m.Valor, m.Data })
            .ToListAsync(ct);

        var byAccount = accounts.Select(a =>
        {
            var ms = movements.Where(m => m.AccountId == a.Id);
            // VariacaoMes is the sum of deltas dated on or after the first of the month, obtained
            // as the total minus the part before it. Example: SaldoInicial 100, a 40 Entrada last
            // month and a 15 Saida this month give SaldoAtual 125 and VariacaoMes -15.
            decimal saldo = 0, saldoInicioMes = 0;
            foreach (var m in ms)
            {
                decimal d = SignedDelta(m.Tipo, m.Valor);
                saldo += d;
                if (m.Data < inicioMes) saldoInicioMes += d;
            }
            // Liabilities are displayed negated: a card with SaldoInicial 0 and a 50 CompraCartao
            // has a raw balance of 50 and shows -50.
            decimal sign = a.Tipo.EhPassivo() ? -1 : 1;
            return new AccountBalance(
                Account: a,
                SaldoAtual: sign * (a.SaldoInicial + saldo),
                VariacaoMes: sign * (saldo - saldoInicioMes));
        }).ToList();

        var grupos = byAccount.GroupBy(b => b.Account.Tipo)
            .OrderBy(g => g.Key)
            .Select(g => new AccountTypeBalance(g.Key, g.ToList()))
            .ToList();

        return new SituacaoAtualSnapshot(grupos, inicioMes);
    }

    /// <summary>
    /// Forecast for each active, non-Externa account: the current balance plus pending occurrences
    /// due from today through the last day of the month, with positive and negative effects kept
    /// apart.
    /// </summary>
    public async Task<FimDoMesSnapshot> GetFimDoMesAsync(DateOnly today, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var inicioMes = new DateOnly(today.Year, today.Month, 1);
        // First of next month minus one day, which gives the right last day for any month length,
        // including leap years.
        var fimMes = inicioMes.AddMonths(1).AddDays(-1);

        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Tipo != TipoConta.Externa && a.Ativa)
            .OrderBy(a => a.Tipo).ThenBy(a => a.Nome)
            .ToListAsync(ct);

        // Regressado no fim do mês = saldo atual (movs reais) + lançados no resto do mês.
        var movements = await db.Movements.AsNoTracking()
            .Select(m => new { m.AccountId, m.Tipo, m.Valor })
            .ToListAsync(ct);

        // The range is inclusive on both ends, so an occurrence due today is still forecast.
        var pendentes = await db.RecurringOccurrences.AsNoTracking()
            .Where(o => o.Estado == EstadoOcorrencia.Pendente && o.DataPrevista >= today && o.DataPrevista <= fimMes)
            .Select(o => new
            {
                AccountId = o.RecurringMovement.AccountId,
                ContaDestinoId = o.RecurringMovement.ContaDestinoId,
                o.RecurringMovement.Tipo,
                o.RecurringMovement.Valor,
            })
            .ToListAsync(ct);

        var byAccount = accounts.Select(a =>
        {
            decimal movimentado = 0;
            foreach (var m in movements)
                if (m.AccountId == a.Id) movimentado += SignedDelta(m.Tipo, m.Valor);

            decimal sign = a.Tipo.EhPassivo() ? -1 : 1;
            decimal saldoAtual = sign * (a.SaldoInicial + movimentado);  // apresentação (sobe se positivo)

            decimal entradasPendentes = 0, saidasPendentes = 0;
            foreach (var p in pendentes)
            {
                decimal raw = 0;
                // For transfers the account sign cancels out: the source always gets -Valor and
                // the destination +Valor in displayed terms. Example: a liability as source has
                // sign -1 and gets -1 * Valor. If one account is both source and destination, the
                // destination line runs last and its +Valor wins.
                if (p.Tipo == TipoMovimento.Transferencia)
                {
                    if (p.AccountId == a.Id) raw = sign * (sign < 0 ? p.Valor : -p.Valor);
                    if (p.ContaDestinoId == a.Id) raw = sign * (sign < 0 ? -p.Valor : p.Valor);
                }
                else
                {
                    if (p.AccountId != a.Id) continue;
                    // Other types follow the same displayed convention as saldoAtual, so a pending
                    // 30 CompraCartao on a card gives raw -30 and lands in saidasPendentes.
                    raw = sign * SignedDelta(p.Tipo, p.Valor);
                }
                // A zero raw, such as an occurrence that does not touch this account, goes to
                // entradasPendentes but adds nothing.
                if (raw >= 0) entradasPendentes += raw; else saidasPendentes += raw;
            }

            // The Efeito fields are in displayed sign, so EfeitoDespesas is zero or negative and
            // SaldoFimMes is simply the sum of the three values.
            return new AccountForecast(
                Account: a,
                SaldoAtual: saldoAtual,
                SaldoFimMes: saldoAtual + entradasPendentes + saidasPendentes,
                EfeitoReceitas: entradasPendentes,
                EfeitoDespesas: saidasPendentes);
        }).ToList();

        var grupos = byAccount.GroupBy(f => f.Account.Tipo)
            .OrderBy(g => g.Key)
            .Select(g => new AccountTypeForecast(g.Key, g.ToList()))
            .ToList();

        return new FimDoMesSnapshot(grupos, today, fimMes);
    }

    /// <summary>
    /// Sums the month's income and expenses by category name outside investment accounts. Posted
    /// movements cover the whole month, including dates after today, while recurring amounts cover
    /// pending occurrences from today to month end. CompraCartao is counted among posted movements
    /// but not among recurring ones.
    /// </summary>
    public async Task<DisponibilidadesSnapshot> GetDisponibilidadesAsync(DateOnly today, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var inicioMes = new DateOnly(today.Year, today.Month, 1);
        var fimMes = inicioMes.AddMonths(1).AddDays(-1);

        // Transfer legs and transfer counterparts are skipped below, so moving money between
        // accounts counts as neither income nor expense.
        var estruturaIds = await EstruturaIdsAsync(db, ct);

        var movs = await db.Movements.AsNoTracking()
            .Include(m => m.Splits).ThenInclude(s => s.Subcategory).ThenInclude(sc => sc.Category)
            .Where(m => m.Data >= inicioMes && m.Data <= fimMes &&
                        m.Account!.Tipo != TipoConta.Investimento &&
                        (m.Tipo == TipoMovimento.Entrada || m.Tipo == TipoMovimento.Saida
                            || m.Tipo == TipoMovimento.CompraCartao || m.Tipo == TipoMovimento.Reembolso))
            .ToListAsync(ct);

        var recorrencias = await db.RecurringOccurrences.AsNoTracking()
            .Include(o => o.RecurringMovement).ThenInclude(r => r.Subcategory).ThenInclude(sc => sc.Category)
            .Where(o => o.Estado == EstadoOcorrencia.Pendente &&
                        o.DataPrevista >= today && o.DataPrevista <= fimMes &&
                        o.RecurringMovement.Account!.Tipo != TipoConta.Investimento &&
                        (o.RecurringMovement.Tipo == TipoMovimento.Entrada
                            || o.RecurringMovement.Tipo == TipoMovimento.Saida
                            || o.RecurringMovement.Tipo == TipoMovimento.Reembolso))
            .ToListAsync(ct);

        var receitaLancada = new Dictionary<string, decimal>();
        var receitaRecorrente = new Dictionary<string, decimal>();
        var despesaLancada = new Dictionary<string, decimal>();
        var despesaRecorrente = new Dictionary<string, decimal>();

        foreach (var m in movs)
        {
            if (estruturaIds.Contains(m.Id)) continue;
            // Direction comes from EhReceita on the movement type, and every other type in the
            // filtered set is treated as expense.
            var bucket = m.Tipo.EhReceita() ? receitaLancada : despesaLancada;

            // A movement with no splits is counted whole under "Sem categoria". With splits, only
            // non-transfer split amounts count, so a movement whose splits are all transfers adds
            // nothing.
            if (m.Splits.Count == 0)
            {
                // TryGetValue leaves cur at 0 for a new key, so the next line both creates and
                // accumulates.
                bucket.TryGetValue("Sem categoria", out var cur);
                bucket["Sem categoria"] = cur + m.Valor;
                continue;
            }

            foreach (var s in m.Splits)
            {
                if (s.IsTransfer) continue;
                var catName = s.Subcategory?.Category?.Nome ?? "Sem categoria";
                bucket.TryGetValue(catName, out var cur);
                bucket[catName] = cur + s.Valor;
            }
        }

        foreach (var o in recorrencias)
        {
            var rm = o.RecurringMovement!;
            var catName = rm.Subcategory?.Category?.Nome ?? "Sem categoria";
            // Recurring amounts always use the full Valor, grouped by the recurring movement's own
            // subcategory.
            var bucket = rm.Tipo.EhReceita() ? receitaRecorrente : despesaRecorrente;
            bucket.TryGetValue(catName, out var cur);
            bucket[catName] = cur + rm.Valor;
        }

        var totalReceitaLancada = receitaLancada.Values.Sum();
        var totalReceitaRecorrente = receitaRecorrente.Values.Sum();
        var totalDespesaLancada = despesaLancada.Values.Sum();
        var totalDespesaRecorrente = despesaRecorrente.Values.Sum();

        // The section total passed to each category row includes both posted and recurring
        // amounts.
        var receitas = BuildResumo(receitaLancada, receitaRecorrente,
            totalReceitaLancada + totalReceitaRecorrente);
        var despesas = BuildResumo(despesaLancada, despesaRecorrente,
            totalDespesaLancada + totalDespesaRecorrente);

        return new DisponibilidadesSnapshot(receitas, despesas,
            totalReceitaLancada, totalReceitaRecorrente,
            totalDespesaLancada, totalDespesaRecorrente,
            inicioMes, fimMes);
    }

    /// <summary>
    /// Pernas de transferências e contrapartidas de linhas de transferência (também usado pelos relatórios).
    /// </summary>
    internal static async Task<HashSet<int>> EstruturaIdsAsync(FinancasDbContext db, CancellationToken ct)
    {
        // Contas de estrutura geridas: não contam nem como rendimento nem como gasto.
        var transfers = await db.Transfers.AsNoTracking()
            .Select(t => new { t.MovementOutId, t.MovementInId }).ToListAsync(ct);
        // As a HashSet, an id that is both a transfer leg and a split counterpart is stored once.
        var estruturaIds = new HashSet<int>();
        foreach (var t in transfers)
        {
            estruturaIds.Add(t.MovementOutId);
            estruturaIds.Add(t.MovementInId);
        }

        // Only splits that point to a counterpart movement contribute, and it is the counterpart's
        // id that is added, not the id of the split's own movement.
        var splitIds = await db.MovementSplits.AsNoTracking()
            .Where(s => s.CounterpartMovementId != null)
            .Select(s => s.CounterpartMovementId!.Value).ToListAsync(ct);
        estruturaIds.UnionWith(splitIds);
        return estruturaIds;
    }

    /// <summary>
    /// Merges the posted and recurring maps. The key union keeps a category found in only one map,
    /// with 0 for the missing side, and rows are ordered by the record's ValorFinal, highest first.
    /// </summary>
    private static List<CategoriaResumo> BuildResumo(
        Dictionary<string, decimal> lancado,
        Dictionary<string, decimal> recorrente,
        decimal sectionTotal)
    {
        return lancado.Keys.Union(recorrente.Keys)
            .Select(cat =>
            {
                lancado.TryGetValue(cat, out var l);
                recorrente.TryGetValue(cat, out var r);
                return new CategoriaResumo(cat, l, r, sectionTotal);
            })
            .OrderByDescending(c => c.ValorFinal)
            .ToList();
    }

    /// <summary>
    /// Month-end balance per account, plus their total, for up to meses months ending with the
    /// current month.
    /// </summary>
    public async Task<HistoricoSnapshot> GetHistoricoAsync(DateOnly today, int meses = 24, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var inicioMes = new DateOnly(today.Year, today.Month, 1);

        // Mostra todas as contas (inclusive arquivadas e investimento — no histórico interessam como movimento, ex. resgate de poupança),
        // excluindo a conta "Externa" (contraparte interna).
        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Tipo != TipoConta.Externa)
            .OrderBy(a => a.Tipo).ThenBy(a => a.Nome)
            .ToListAsync(ct);

        var movements = await db.Movements.AsNoTracking()
            .Select(m => new { m.AccountId, m.Tipo, m.Valor, m.Data })
            .OrderBy(m => m.Data)
            .ToListAsync(ct);

        // With no movements the series starts at the current month, and a first movement dated
        // after this month is pulled back to it.
        var primeiro = movements.Count > 0 ? movements[0].Data : inicioMes;
        var primeiroMes = new DateOnly(primeiro.Year, primeiro.Month, 1);
        // With meses 24 the earliest month is 23 months before the current one, which gives at
        // most 24 rows. A meses of 0 or less moves the start past the current month, and no rows
        // are produced.
        if (primeiroMes > inicioMes) primeiroMes = inicioMes;
        // Só os últimos 'meses' meses; o primeiro fim de mês mostrado já soma os movimentos anteriores.
        if (primeiroMes < inicioMes.AddMonths(1 - meses)) primeiroMes = inicioMes.AddMonths(1 - meses);

        // One end-of-month date for each month from primeiroMes through the current month,
        // inclusive.
        var ends = new List<DateOnly>();
        for (var cur = primeiroMes; cur <= inicioMes; cur = cur.AddMonths(1))
            ends.Add(cur.AddMonths(1).AddDays(-1));

        // Running balance per account (começa no saldo inicial)
        var running = accounts.ToDictionary(a => a.Id, a => a.SaldoInicial);

        var rows = new List<HistoricoRow>(ends.Count);
        // idx persists across months, so the list is walked only once. This relies on the
        // ascending Data order from the query, because the loop stops at the first movement past
        // end.
        int idx = 0;
        foreach (var end in ends)
        {
            // Aplica todos os movimentos até 'end' (inclusive), assinados por conta
            for (; idx < movements.Count && movements[idx].Data <= end; idx++)
            {
                var m = movements[idx];
                // Movements of accounts that were not loaded (Externa) are skipped. Movements
                // dated after the current month end are never applied.
                if (!running.ContainsKey(m.AccountId)) continue;
                running[m.AccountId] += SignedDelta(m.Tipo, m.Valor);
            }

            // Saldo por conta, com o sinal invertido nas contas de passivo.
            var valores = accounts.Select(a => Signed(a, running[a.Id])).ToList();
            // The row total is the sum of displayed values, so liabilities reduce it.
            rows.Add(new HistoricoRow(end, valores, valores.Sum()));
        }

        return new HistoricoSnapshot(accounts, rows);
    }

    /// <summary>
    /// Assets and liabilities at each month end, from the first movement's month to the current
    /// month, with no limit on the number of months and including inactive accounts.
    /// </summary>
    public async Task<PatrimonioSnapshot> GetPatrimonioAsync(DateOnly today, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Tipo != TipoConta.Externa)
            .ToListAsync(ct);

        var movements = await db.Movements.AsNoTracking()
            .Select(m => new { m.AccountId, m.Tipo, m.Valor, m.Data })
            .OrderBy(m => m.Data)
            .ToListAsync(ct);

        // With no movements there is a single row, for the current month.
        var primeiro = movements.Count > 0 ? movements[0].Data : today;
        var primeiroMes = new DateOnly(primeiro.Year, primeiro.Month, 1);
        var fim = new DateOnly(today.Year, today.Month, 1);
        if (primeiroMes > fim) primeiroMes = fim;

        var ends = new List<DateOnly>();
        for (var cur = primeiroMes; cur <= fim; cur = cur.AddMonths(1))
            ends.Add(cur.AddMonths(1).AddDays(-1));

        var running = accounts.ToDictionary(a => a.Id, a => a.SaldoInicial);
        // EhPassivo is looked up once per account, not once per row.
        var ehPassivoPorConta = accounts.ToDictionary(a => a.Id, a => a.Tipo.EhPassivo());

        var rows = new List<PatrimonioRow>(ends.Count);
        int idx = 0;
        foreach (var end in ends)
        {
            // Same single forward pass as in GetHistoricoAsync, relying on the ascending Data
            // order.
            for (; idx < movements.Count && movements[idx].Data <= end; idx++)
            {
                var m = movements[idx];
                if (!running.ContainsKey(m.AccountId)) continue;
                running[m.AccountId] += SignedDelta(m.Tipo, m.Valor);
            }

            decimal ativos = 0, passivos = 0;
            foreach (var a in accounts)
            {
                // Both totals are raw running balances. Liabilities are not negated here, unlike
                // GetHistoricoAsync, so a card holding 50 of purchases adds 50 to passivos.
                if (ehPassivoPorConta[a.Id]) passivos += running[a.Id];
                else ativos += running[a.Id];
            }

            rows.Add(new PatrimonioRow(end, ativos, passivos));
        }

        return new PatrimonioSnapshot(rows);
    }

    /// <summary>
    /// Converts a raw running balance to its displayed sign, the same rule as the sign factor in
    /// the first two methods.
    /// </summary>
    private static decimal Signed(Account a, decimal valor) => a.Tipo.EhPassivo() ? -valor : valor;

    /// <summary>
    /// Raw change to an account's own balance for each movement type. Transferencia and any
    /// unlisted type give 0, so they contribute nothing to any balance computed in this class.
    /// </summary>
    internal static decimal SignedDelta(TipoMovimento tipo, decimal valor) => tipo switch
    {
        TipoMovimento.Entrada => valor,
        TipoMovimento.Saida => -valor,
        TipoMovimento.Aplicacao => -valor,
        TipoMovimento.Resgate => valor,
        TipoMovimento.Emprestimo => -valor,
        TipoMovimento.Reembolso => -valor,
        TipoMovimento.CompraCartao => valor,   // entrada no cartão (crédito)
        TipoMovimento.Transferencia => 0m,
        _ => 0m,
    };
}
