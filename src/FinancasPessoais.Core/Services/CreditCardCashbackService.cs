/*
 * Records card refunds either at once, as a Reembolso movement on the card's account, or as a
 * one-off scheduled item with a pending occurrence on the expected date. Both paths first require
 * a positive amount and resolve the card's account through GetCardAccountAsync, which uses its own
 * short-lived context. When no description is given, one is built from the account name.
 */
using Microsoft.EntityFrameworkCore;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Core.Services;

public class CreditCardCashbackService : ICreditCardCashbackService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    private readonly IMovementRepository _movements;

    public CreditCardCashbackService(IDbContextFactory<FinancasDbContext> factory, IMovementRepository movements)
    {
        _factory = factory;
        _movements = movements;
    }

    public async Task RegisterAsync(int cardId, decimal valor, DateOnly data, string? descricao,
        int? subcategoryId, CancellationToken ct = default)
    {
        if (valor <= 0) throw new ArgumentException("O valor do reembolso tem de ser positivo.");
        var conta = await GetCardAccountAsync(cardId, ct);

        var mov = new Movement
        {
            AccountId = conta.Id,
            Tipo = TipoMovimento.Reembolso,
            Data = data,
            Valor = valor,
            Descricao = NormalizeDescricao(descricao, conta.Nome)
        };
        // With a subcategory, the whole value goes into a single split; without one, the movement
        // is passed with an empty split list and stays uncategorised.
        var splits = subcategoryId.HasValue
            ? new List<MovementSplitInput> { new(subcategoryId, valor) }
            : new List<MovementSplitInput>();
        await _movements.AddAsync(mov, splits, ct);
    }

    public async Task ScheduleAsync(int cardId, decimal valor, DateOnly data, string? descricao,
        int? subcategoryId, CancellationToken ct = default)
    {
        if (valor <= 0) throw new ArgumentException("O valor do reembolso tem de ser positivo.");
        var conta = await GetCardAccountAsync(cardId, ct);

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Monthly periodicity with the same start and end date and one occurrence makes this a
        // single scheduled receipt.
        var rec = new RecurringMovement
        {
            Descricao = NormalizeDescricao(descricao, conta.Nome),
            AccountId = conta.Id,
            Tipo = TipoMovimento.Reembolso,
            Valor = valor,
            SubcategoryId = subcategoryId,
            Periodicidade = Periodicidade.Mensal,
            DataInicio = data,
            DataFim = data,
            NumOcorrencias = 1,
            Estado = EstadoRecorrencia.Ativo
        };
        db.RecurringMovements.Add(rec);
        // Saved first so that rec.Id is generated before the occurrence references it.
        await db.SaveChangesAsync(ct);

        // Ocorrência pendente no dia do recebimento, para o utilizador concretizar.
        db.RecurringOccurrences.Add(new RecurringOccurrence
        {
            RecurringMovementId = rec.Id,
            DataPrevista = data,
            Estado = EstadoOcorrencia.Pendente
        });
        await db.SaveChangesAsync(ct);
    }

    private async Task<Account> GetCardAccountAsync(int cardId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var card = await db.CreditCards.AsNoTracking()
            .Include(c => c.Account)
            .FirstOrDefaultAsync(c => c.Id == cardId, ct)
            ?? throw new InvalidOperationException("Cartão não encontrado.");
        // Throws when the card id is unknown or the card has no linked account; the returned
        // account is untracked, and this file only reads its Id and Nome.
        return card.Account ?? throw new InvalidOperationException("Conta do cartão não encontrada.");
    }

    /// <summary>
    /// A null or blank description becomes "Reembolso — " followed by the account name; any other
    /// text is only trimmed.
    /// </summary>
    private static string NormalizeDescricao(string? descricao, string contaNome)
        => string.IsNullOrWhiteSpace(descricao) ? $"Reembolso — {contaNome}" : descricao.Trim();
}
