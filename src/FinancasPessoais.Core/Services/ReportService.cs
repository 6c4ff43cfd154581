/*
 * Builds category, designation, income-versus-expense, monthly and account-statement reports from
 * stored movements. Every report except the account statement goes through GetParcelasAsync. That
 * method loads the period's movements, drops the ids returned by BalanceService.EstruturaIdsAsync,
 * applies the type and designation filters and breaks each movement into category parcels. The
 * public methods then group and sum those parcels in memory. The account statement reads one
 * account's movements directly and uses BalanceService.SignedDelta for its running balance. Each
 * call opens and disposes its own context.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

/// <summary>
/// Relatórios calculados a partir dos movimentos. As pernas de transferências e as contrapartidas
/// de linhas de transferência ficam de fora (não são receita nem despesa), tal como no
/// <see cref="BalanceService"/>; um movimento sem categoria conta como "Sem categoria".
/// </summary>
public class ReportService : IReportService
{
    private const string SemCategoria = "Sem categoria";

    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public ReportService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    /// <summary>Uma parcela de um movimento: o movimento inteiro ou uma linha de categoria do seu split.</summary>
    private sealed record Parcela(Movement Movimento, string Categoria, string? Subcategoria, decimal Valor)
    {
        /// <summary>
        /// A subcategory line is labelled "Category › Subcategory". Date, account name, description
        /// and type come from the parent movement, while the amount is the parcel's. Needs Account
        /// loaded, which GetParcelasAsync includes.
        /// </summary>
        public MovementDetailLine ToLine() => new(Movimento.Data, Movimento.Account.Nome, Movimento.Descricao,
            Subcategoria is null ? Categoria : $"{Categoria} › {Subcategoria}", Movimento.TipoDisplay, Valor);
    }

    public async Task<CategoryReport> GetCategoryBreakdownAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, string? designacao = null, CancellationToken ct = default)
    {
        var parcelas = await GetParcelasAsync(de, ate, t => t.Corresponde(tipo), designacao, ct);
        var total = parcelas.Sum(p => p.Valor);
        var linhas = parcelas.GroupBy(p => p.Categoria)
            .Select(g => new CategoryReportRow(g.Key, g.Sum(p => p.Valor), Percent(g.Sum(p => p.Valor), total))
            {
                // Subcategory percentages use the overall total, not the category's. With a total
                // of 200 and a category of 120 holding a subcategory of 80, the rows show 60 and
                // 40. Parcels without a subcategory count only in the category row.
                Subcategorias = g.Where(p => p.Subcategoria is not null).GroupBy(p => p.Subcategoria!)
                    .Select(s => new CategoryReportRow(g.Key, s.Sum(p => p.Valor), Percent(s.Sum(p => p.Valor), total), s.Key))
                    .OrderByDescending(s => s.Valor).ToList(),
            })
            .OrderByDescending(r => r.Valor)
            .ToList();
        return new CategoryReport(tipo, de, ate, linhas, total);
    }

    public async Task<IReadOnlyList<MovementDetailLine>> GetCategoryMovementsAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, string categoria, string? designacao = null, string? subcategoria = null, CancellationToken ct = default)
    {
        var parcelas = await GetParcelasAsync(de, ate, t => t.Corresponde(tipo), designacao, ct);
        // Matches the category label exactly, including "Sem categoria"; a null subcategory
        // returns every parcel of the category.
        return parcelas.Where(p => p.Categoria == categoria && (subcategoria is null || p.Subcategoria == subcategoria))
            .Select(p => p.ToLine()).ToList();
    }

    public async Task<IReadOnlyList<MovementDetailLine>> GetDesignationMovementsAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, string designacao, CancellationToken ct = default)
    {
        var parcelas = await GetParcelasAsync(de, ate, t => t.Corresponde(tipo), designacao, ct);
        return parcelas.Select(p => p.ToLine()).ToList();
    }

    public async Task<IReadOnlyList<MovementDetailLine>> GetIncomeExpenseMovementsAsync(DateOnly de, DateOnly ate, string? designacao = null, CancellationToken ct = default)
    {
        var parcelas = await GetParcelasAsync(de, ate, t => t.EhReceita() || t.EhDespesa(), designacao, ct);
        return parcelas.Select(p => p.ToLine()).ToList();
    }

    public async Task<IncomeExpenseReport> GetIncomeVsExpenseAsync(DateOnly de, DateOnly ate, string? designacao = null, CancellationToken ct = default)
    {
        var parcelas = await GetParcelasAsync(de, ate, t => t.EhReceita() || t.EhDespesa(), designacao, ct);
        // One row per calendar month in the range, so months without movements still appear with
        // zero on both sides.
        var linhas = Meses(de, ate).Select(mes =>
        {
            var doMes = parcelas.Where(p => InicioMes(p.Movimento.Data) == mes).ToList();
            return new IncomeExpenseRow(mes,
                doMes.Where(p => p.Movimento.Tipo.EhReceita()).Sum(p => p.Valor),
                doMes.Where(p => p.Movimento.Tipo.EhDespesa()).Sum(p => p.Valor));
        }).ToList();
        return new IncomeExpenseReport(de, ate, linhas);
    }

    public async Task<DesignationReport> GetDesignationBreakdownAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, CancellationToken ct = default)
    {
        var parcelas = await GetParcelasAsync(de, ate, t => t.Corresponde(tipo), null, ct);
        var total = parcelas.Sum(p => p.Valor);
        // The designation is the movement's description, so each distinct description becomes one
        // row.
        var linhas = parcelas.GroupBy(p => p.Movimento.Descricao)
            .Select(g => new DesignationReportRow(g.Key, g.Sum(p => p.Valor), Percent(g.Sum(p => p.Valor), total)))
            .OrderByDescending(r => r.Valor)
            .ToList();
        return new DesignationReport(tipo, de, ate, linhas, total);
    }

    public async Task<AccountStatementReport> GetAccountStatementAsync(int accountId, DateOnly de, DateOnly ate, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var conta = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, ct)
                    ?? throw new InvalidOperationException("Conta não encontrada.");
        // Loads everything up to the end date, because movements before the start are needed for
        // the opening balance.
        var movs = await db.Movements.AsNoTracking()
            .Where(m => m.AccountId == accountId && m.Data <= ate)
            .ToListAsync(ct);

        // Passivos (cartão, crédito) com o sinal invertido, como em Minhas Contas.
        decimal sign = conta.Tipo.EhPassivo() ? -1 : 1;
        // Example: with sign 1, an initial balance of 100 and deltas of -30 before the start, the
        // statement opens at 70, and a later delta of +50 shows 120. For a liability the same
        // figures appear negated. Transfer legs are not excluded here, unlike in the other
        // reports.
        var saldoInicial = sign * (conta.SaldoInicial
                                   + movs.Where(m => m.Data < de).Sum(m => BalanceService.SignedDelta(m.Tipo, m.Valor)));
        var saldo = saldoInicial;
        var linhas = new List<StatementLine>();
        // Ordering by date and then Id keeps same-day movements in a stable order, so the running
        // balance is reproducible.
        foreach (var m in movs.Where(m => m.Data >= de).OrderBy(m => m.Data).ThenBy(m => m.Id))
        {
            var valor = sign * BalanceService.SignedDelta(m.Tipo, m.Valor);
            saldo += valor;
            linhas.Add(new StatementLine(m.Data, m.Descricao, m.TipoDisplay, valor, saldo));
        }
        return new AccountStatementReport(conta, de, ate, saldoInicial, linhas, saldo);
    }

    public async Task<CategoryMonthlyReport> GetCategoryMonthlyAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, CancellationToken ct = default)
    {
        var parcelas = await GetParcelasAsync(de, ate, t => t.Corresponde(tipo), null, ct);
        var meses = Meses(de, ate);
        var linhas = parcelas.GroupBy(p => p.Categoria)
            .Select(g =>
            {
                // One value per month of meses, in the same order, so each row lines up with the
                // report's month headers.
                var valores = meses.Select(mes => g.Where(p => InicioMes(p.Movimento.Data) == mes).Sum(p => p.Valor)).ToList();
                return new CategoryMonthlyRow(g.Key, valores, valores.Sum());
            })
            .OrderByDescending(r => r.Total)
            .ToList();
        return new CategoryMonthlyReport(tipo, meses, linhas);
    }

    private async Task<List<Parcela>> GetParcelasAsync(DateOnly de, DateOnly ate, Func<TipoMovimento, bool> tipoAceite,
        string? designacao, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        var estruturaIds = await BalanceService.EstruturaIdsAsync(db, ct);

        var movs = await db.Movements.AsNoTracking()
            .Include(m => m.Account)
            .Include(m => m.Splits).ThenInclude(s => s.Subcategory).ThenInclude(sc => sc!.Category)
            .Where(m => m.Data >= de && m.Data <= ate)
            .ToListAsync(ct);

        var parcelas = new List<Parcela>();
        foreach (var m in movs.OrderBy(m => m.Data).ThenBy(m => m.Id))
        {
            // The type filter looks at the movement's type, not at each split line. Designation
            // matching ignores case, and a null designation means no designation filter.
            if (estruturaIds.Contains(m.Id) || !tipoAceite(m.Tipo)) continue;
            if (designacao is not null && !string.Equals(m.Descricao, designacao, StringComparison.OrdinalIgnoreCase)) continue;

            // A movement with no split lines becomes one uncategorised parcel for its full amount.
            if (m.Splits.Count == 0)
            {
                parcelas.Add(new Parcela(m, SemCategoria, null, m.Valor));
                continue;
            }
            // Transfer lines inside a split are skipped, so a movement whose lines are all
            // transfers contributes nothing. A line without a subcategory, or whose subcategory
            // has no category, is labelled Sem categoria.
            foreach (var s in m.Splits.Where(s => !s.IsTransfer))
            {
                parcelas.Add(s.Subcategory is { } sub
                    ? new Parcela(m, sub.Category?.Nome ?? SemCategoria, sub.Nome, s.Valor)
                    : new Parcela(m, SemCategoria, null, s.Valor));
            }
        }
        return parcelas;
    }

    /// <summary>
    /// A zero total returns 0 instead of dividing.
    /// </summary>
    private static double Percent(decimal valor, decimal total) => total == 0 ? 0 : (double)(valor / total * 100m);

    private static DateOnly InicioMes(DateOnly d) => new(d.Year, d.Month, 1);

    private static List<DateOnly> Meses(DateOnly de, DateOnly ate)
    {
        var meses = new List<DateOnly>();
        // Starts at the first day of de's month and steps while the month start is not after ate.
        // From mid-January to early March this yields the first days of January, February and
        // March.
        for (var mes = InicioMes(de); mes <= ate; mes = mes.AddMonths(1)) meses.Add(mes);
        return meses;
    }
}
