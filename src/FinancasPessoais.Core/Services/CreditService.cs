/*
 * Builds a summary for every credit facility, including each payment already made and an
 * amortization schedule for the rest. GetCreditsAsync loads facilities, account movements,
 * payments and payment movements in separate no-tracking queries, then joins them in memory
 * through dictionaries. Each account's current balance (initial balance plus signed movement
 * deltas) is treated as the outstanding debt. BuildPagas splits past payments into capital, stamp
 * duty, commission and interest, and BuildSummary adds the future schedule and three totals rows.
 */
using Microsoft.EntityFrameworkCore;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

public class CreditService : ICreditService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public CreditService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<CreditSummary>> GetCreditsAsync(CancellationToken ct = default)
    {
        // A fresh context is created per call and disposed when the method returns.
        await using var db = await _factory.CreateDbContextAsync(ct);

        var facilities = await db.CreditFacilities
            .AsNoTracking()
            .Include(c => c.Account)
            .ToListAsync(ct);

        if (facilities.Count == 0) return Array.Empty<CreditSummary>();

        var accountIds = facilities.Select(f => f.AccountId).ToHashSet();

        // Only the three needed columns are fetched; grouping and summing happen in memory after
        // ToListAsync, so SignedDelta runs as ordinary C#.
        var deltas = (await db.Movements.AsNoTracking()
                .Where(m => accountIds.Contains(m.AccountId))
                .Select(m => new { m.AccountId, m.Tipo, m.Valor })
                .ToListAsync(ct))
            .GroupBy(m => m.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(m => SignedDelta(m.Tipo, m.Valor)));

        var facilityIds = facilities.Select(f => f.Id).ToHashSet();

        var payments = await db.CreditPayments.AsNoTracking()
            .Where(p => facilityIds.Contains(p.CreditFacilityId))
            .ToListAsync(ct);
        // These movement ids link each payment to the movement whose splits break it down.
        var paymentMovIds = payments.Select(p => p.MovementId).ToHashSet();

        var paymentMovements = await db.Movements.AsNoTracking()
            .Include(m => m.Splits)
                .ThenInclude(s => s.Subcategory)
            .Where(m => paymentMovIds.Contains(m.Id))
            .ToListAsync(ct);
        var movById = paymentMovements.ToDictionary(m => m.Id);

        var paymentsByFacility = payments.GroupBy(p => p.CreditFacilityId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var summaries = facilities.Select(f =>
        {
            // An account with no movements gets a delta of 0, and a missing account gets an
            // initial balance of 0.
            var saldoConta = (f.Account?.SaldoInicial ?? 0m) + (deltas.TryGetValue(f.AccountId, out var d) ? d : 0m);
            return BuildSummary(f, f.Account?.Nome ?? string.Empty, saldoConta,
                BuildPagas(f, paymentsByFacility, movById, saldoConta));
        });
        return summaries.OrderBy(s => s.ContaNome).ToList();
    }

    private static IReadOnlyList<CreditPaymentRow> BuildPagas(
        CreditFacility f,
        Dictionary<int, List<CreditPayment>> byFacility,
        Dictionary<int, Movement> movById,
        decimal dividaAtual)
    {
        // A facility with no payments gets an empty list.
        if (!byFacility.TryGetValue(f.Id, out var pays)) return Array.Empty<CreditPaymentRow>();
        // Ordering by Id sets the instalment numbers: the first payment by Id is number 1.
        var ordered = pays.OrderBy(p => p.Id).ToList();

        var items = new List<(int Numero, int MovementId, DateOnly Data, decimal Juro, decimal Capital, decimal Selo, decimal Comissao)>();
        for (int i = 0; i < ordered.Count; i++)
        {
            var p = ordered[i];
            // A payment whose movement was not loaded is skipped, but the counter still advances,
            // so later rows keep their positional numbers.
            if (!movById.TryGetValue(p.MovementId, out var mov)) continue;
            // Capital is the part of the payment transferred into the facility's own account.
            var capital = mov.Splits.Where(s => s.TransferToAccountId == f.AccountId).Sum(s => s.Valor);
            var selo = mov.Splits.Where(s => !s.IsTransfer && s.Subcategory?.Nome == CreditCategories.ImpostoSelo).Sum(s => s.Valor);
            var comissao = mov.Splits.Where(s => !s.IsTransfer && s.Subcategory?.Nome == CreditCategories.Comissao).Sum(s => s.Valor);
            // Interest is whatever remains. For example, a 250 movement with 200 capital, 5 stamp
            // duty and 10 commission gives 35 interest.
            var juro = mov.Valor - capital - selo - comissao;
            items.Add((i + 1, p.MovementId, mov.Data, juro, capital, selo, comissao));
        }

        // Rebuilds the debt before the first payment by adding back all paid capital. With a
        // current debt of 800 and two payments of 100 capital each, it starts at 1000; the rows
        // then show 900 and 800.
        var debt = dividaAtual + items.Sum(x => x.Capital);
        var rows = new List<CreditPaymentRow>();
        foreach (var x in items)
        {
            debt -= x.Capital;
            // The row total is interest plus capital only; stamp duty and commission are kept in
            // separate columns.
            rows.Add(new CreditPaymentRow(x.Numero, x.MovementId, x.Data, x.Juro + x.Capital, x.Juro, x.Capital, x.Selo, x.Comissao, debt));
        }
        // Reversed so the newest payment comes first.
        rows.Reverse();
        return rows;
    }

    private static CreditSummary BuildSummary(
        CreditFacility f,
        string contaNome,
        decimal divida,
        IReadOnlyList<CreditPaymentRow> pagas)
    {
        // The schedule is built from the current debt, starting at the number that follows the
        // paid rows.
        var (prestacao, amort) = AmortizationCalculator.Frances(
            divida, f.TaxaAnual, f.PrazoMeses,
            f.DataProximaPrestacao, pagas.Count + 1,
            f.ImpostoSeloPercent, f.ComissaoProcessamento);

        var liqTotal  = amort.Sum(l => l.Total);
        var liqJuro   = amort.Sum(l => l.Juro);
        // If the schedule is empty, the next instalment date is used for the end date and the
        // plain instalment value for the first instalment.
        var endDate   = amort.Count > 0 ? amort[^1].Data : f.DataProximaPrestacao;
        var firstPrest = amort.Count > 0 ? amort[0].Total : prestacao;

        // Totais
        var totPag = new CreditTotaisRow("Liquidado",
            pagas.Sum(p => p.Total), pagas.Sum(p => p.Capital), pagas.Sum(p => p.Juro),
            pagas.Sum(p => p.Selo), pagas.Sum(p => p.Comissao));
        var totPend = new CreditTotaisRow("Por liquidar",
            amort.Sum(l => l.Total), amort.Sum(l => l.Capital), amort.Sum(l => l.Juro),
            amort.Sum(l => l.Selo), amort.Sum(l => l.Comissao));
        // The combined row adds the paid and pending rows column by column.
        var totais = new CreditTotaisRow("Totais",
            totPag.Prestacao + totPend.Prestacao,
            totPag.Capital + totPend.Capital,
            totPag.Juro + totPend.Juro,
            totPag.Selo + totPend.Selo,
            totPag.Comissao + totPend.Comissao);

        return new CreditSummary(
            f, contaNome, divida, firstPrest, f.DataProximaPrestacao, endDate,
            liqTotal, liqJuro, amort, pagas, new[] { totPag, totPend, totais });
    }

    /// <summary>
    /// Transfers and any unlisted type add 0 to the account balance.
    /// </summary>
    private static decimal SignedDelta(TipoMovimento tipo, decimal valor) => tipo switch
    {
        TipoMovimento.Entrada     => valor,
        TipoMovimento.Saida       => -valor,
        TipoMovimento.Aplicacao   => -valor,
        TipoMovimento.Resgate     => valor,
        TipoMovimento.Emprestimo  => -valor,
        TipoMovimento.Reembolso   => -valor,
        TipoMovimento.CompraCartao => valor,
        TipoMovimento.Transferencia => 0m,
        _                        => 0m,
    };
}
