using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

/// <summary>
/// Serviço dos cartões de crédito: resumos (dívida até ao fecho e atual).
/// </summary>
public class CreditCardService : ICreditCardService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    public CreditCardService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<CardSummary>> GetCardsAsync(CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct);
        var cards = await ctx.CreditCards.AsNoTracking().Include(c => c.Account).ToListAsync(ct);
        if (cards.Count == 0) return Array.Empty<CardSummary>();

        var accountIds = cards.Select(c => c.AccountId).ToHashSet();
        var movs = await ctx.Movements.AsNoTracking().Where(m => accountIds.Contains(m.AccountId))
            .Select(m => new { m.AccountId, m.Tipo, m.Valor, m.Data }).ToListAsync(ct);

        var today = DateOnly.FromDateTime(DateTime.Today);
        return cards.Select(c =>
        {
            decimal ini = c.Account?.SaldoInicial ?? 0m;
            var cm = movs.Where(m => m.AccountId == c.AccountId).ToList();
            // Dívida atual: saldo inicial mais a soma das variações com sinal.
            decimal divida = ini + cm.Sum(m => SignedDelta(m.Tipo, m.Valor));
            var dataFecho = LastClose(today, c.DiaFecho);
            // Dívida até ao fecho do período actual (fatura por pagar), com o mesmo sinal.
            decimal dividaFechada = ini + cm.Where(m => m.Data <= dataFecho)
                .Sum(m => SignedDelta(m.Tipo, m.Valor));
            return new CardSummary(c, c.Account?.Nome ?? string.Empty, divida, c.Limite,
                c.TaxaAnual, dataFecho, dividaFechada);
        }).OrderBy(s => s.ContaNome).ToList();
    }

    // Último dia de fecho (<= hoje). O dia de fecho é limitado ao intervalo 1..28.
    private static DateOnly LastClose(DateOnly today, int diaFecho)
    {
        int d = Math.Clamp(diaFecho, 1, 28);
        var proposto = new DateOnly(today.Year, today.Month, d);
        return today >= proposto ? proposto : proposto.AddMonths(-1);
    }

    // Variação com sinal por tipo de movimento: entradas, resgates e compras no cartão +;
    // saídas, aplicações, empréstimos e reembolsos −; transferências neutras.
    private static decimal SignedDelta(TipoMovimento tipo, decimal valor) => tipo switch
    {
        TipoMovimento.Entrada       => valor,
        TipoMovimento.Saida         => -valor,
        TipoMovimento.Aplicacao     => -valor,
        TipoMovimento.Resgate       => valor,
        TipoMovimento.Emprestimo    => -valor,
        TipoMovimento.Reembolso     => -valor,
        TipoMovimento.CompraCartao  => valor,
        TipoMovimento.Transferencia => 0m,
        _ => 0m,
    };
}
