/*
 * Builds a monthly budget view by pairing each active category's stored monthly budget with the
 * sum of split amounts from that month's movements, and saves new budget amounts per category.
 * GetStatusAsync reads through a fresh context from the factory and returns a BudgetStatus whose
 * BudgetItem rows are divided into income and expense lists. SetBudgetsAsync writes
 * OrcamentoMensal values back in a single save.
 */
using Microsoft.EntityFrameworkCore;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

/// <summary>Uma linha do orçamento: categoria, montante orçamentado e realizado no mês.</summary>
public record BudgetItem(Category Category, decimal Orcamento, decimal Realizado)
{
    /// <summary>
    /// Goes negative once spending passes the budget, e.g. a budget of 200 with 250 spent gives
    /// -50.
    /// </summary>
    public decimal Restante => Orcamento - Realizado;
    /// <summary>0..∞ (percentagem). Sem orçamento definido devolve 0.</summary>
    public double Percentagem => Orcamento <= 0 ? 0 : (double)(Realizado / Orcamento) * 100;
    /// <summary>
    /// Requires a positive budget, so a category with budget 0 is never flagged however much was
    /// spent, while 200 budgeted and 250 spent is flagged (Percentagem 125).
    /// </summary>
    public bool Excedido => Orcamento > 0 && Realizado > Orcamento;
}

/// <summary>Resumo do mês: despesas e receitas, com orçamento e realizado por categoria.</summary>
public record BudgetStatus(DateOnly Mes, IReadOnlyList<BudgetItem> Despesas, IReadOnlyList<BudgetItem> Receitas)
{
    public decimal TotalOrcamentoDespesas => Despesas.Sum(i => i.Orcamento);
    public decimal TotalRealizadoDespesas => Despesas.Sum(i => i.Realizado);
    public decimal TotalOrcamentoReceitas => Receitas.Sum(i => i.Orcamento);
    public decimal TotalRealizadoReceitas => Receitas.Sum(i => i.Realizado);
}

public class BudgetService : IBudgetService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public BudgetService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task<BudgetStatus> GetStatusAsync(DateOnly mes, CancellationToken ct = default)
    {
        // Any day of the month is normalised to day 1, and fim is the day before the next month's
        // first day, so the inclusive range below covers the whole month whatever its length.
        var inicio = new DateOnly(mes.Year, mes.Month, 1);
        var fim = inicio.AddMonths(1).AddDays(-1);

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Only active categories, ordered by name, produce rows; splits that fall in inactive
        // categories are summed but never reported.
        var categorias = await db.Categories.AsNoTracking()
            .Where(c => c.Ativa)
            .OrderBy(c => c.Nome)
            .ToListAsync(ct);

        // Realizado: para cada subcategoria, o valor do lançamento entra no orçamento da CATEGORIA
        // a que essa subcategoria pertence (sem separar por origem).
        //   Tipos considerados: Entrada/Saída/CompraCartão.
        var splits = await db.MovementSplits.AsNoTracking()
            .Include(s => s.Movement)
            .Include(s => s.Subcategory)
            .Where(s => s.Movement.Data >= inicio && s.Movement.Data <= fim
                        && (s.Movement.Tipo == TipoMovimento.Entrada
                            || s.Movement.Tipo == TipoMovimento.Saida
                            || s.Movement.Tipo == TipoMovimento.CompraCartao))
            .ToListAsync(ct);

        // Splits without a subcategory are dropped, and the rest are summed per owning category id
        // with no sign change by movement type.
        var realPorCat = splits
            .Where(s => s.Subcategory != null)
            .GroupBy(s => s.Subcategory!.CategoryId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Valor));

        var despesas = new List<BudgetItem>();
        var receitas = new List<BudgetItem>();
        foreach (var c in categorias)
        {
            // A category with no splits this month keeps the default 0 as its actual amount.
            realPorCat.TryGetValue(c.Id, out var real);
            var item = new BudgetItem(c, c.OrcamentoMensal, real);
            // Every type other than Receita, including Ambas, is listed as an expense.
            if (c.Tipo == TipoCategoria.Receita) receitas.Add(item); else despesas.Add(item);
        }

        return new BudgetStatus(inicio, despesas, receitas);
    }

    public async Task SetBudgetsAsync(IReadOnlyDictionary<int, decimal> valores, CancellationToken ct = default)
    {
        // An empty map returns before any context is opened.
        if (valores.Count == 0) return;
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ids = valores.Keys.ToList();
        // The categories are tracked here, so assigning OrcamentoMensal is what SaveChangesAsync
        // persists; ids with no matching category are ignored.
        var cats = await db.Categories.Where(c => ids.Contains(c.Id)).ToListAsync(ct);
        foreach (var c in cats)
            if (valores.TryGetValue(c.Id, out var v)) c.OrcamentoMensal = v;
        await db.SaveChangesAsync(ct);
    }
}
