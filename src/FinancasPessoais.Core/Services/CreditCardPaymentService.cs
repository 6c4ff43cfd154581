/*
 * Turns a card payment into a transfer from a bank account to the account linked to the card. The
 * payment is made at once through the transfer repository, or scheduled as a one-off recurring
 * transfer with one pending occurrence. Both paths reject non-positive amounts, open a short-lived
 * context from the factory, and load the card with its account, untracked, to find the destination
 * account id.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

public class CreditCardPaymentService : ICreditCardPaymentService
{
    /// <summary>
    /// Each method creates and disposes its own context, so no context state is kept between calls.
    /// </summary>
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    private readonly ITransferRepository _transfers;

    public CreditCardPaymentService(IDbContextFactory<FinancasDbContext> factory, ITransferRepository transfers)
    {
        _factory = factory;
        _transfers = transfers;
    }

    public async Task RegisterPaymentAsync(int cardId, int bankAccountId, decimal valor, DateOnly data, CancellationToken ct = default)
    {
        if (valor <= 0) throw new ArgumentException("O valor do pagamento tem de ser positivo.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        var card = await db.CreditCards.AsNoTracking().Include(c => c.Account).FirstOrDefaultAsync(c => c.Id == cardId, ct)
            ?? throw new InvalidOperationException("Cartão não encontrado.");
        // The destination is the card's account id, not the card id, and a card with no linked
        // account is rejected.
        var cartao = card.Account ?? throw new InvalidOperationException("Conta do cartão não encontrada.");

        await _transfers.CreateAsync(bankAccountId, cartao.Id, valor, data, $"Pagamento — {cartao.Nome}", null, ct);
    }

    public async Task SchedulePaymentAsync(int cardId, int bankAccountId, decimal valor, DateOnly data, string? descricao = null, CancellationToken ct = default)
    {
        if (valor <= 0) throw new ArgumentException("O valor do pagamento tem de ser positivo.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        var card = await db.CreditCards.AsNoTracking().Include(c => c.Account).FirstOrDefaultAsync(c => c.Id == cardId, ct)
            ?? throw new InvalidOperationException("Cartão não encontrado.");
        var cartao = card.Account ?? throw new InvalidOperationException("Conta do cartão não encontrada.");

        // A blank or whitespace description falls back to the default label; any other description
        // is trimmed.
        var desc = string.IsNullOrWhiteSpace(descricao) ? $"Pagamento — {cartao.Nome}" : descricao.Trim();
        // Setting the start date equal to the end date, with one occurrence, limits the monthly
        // recurrence to the single payment date.
        var rec = new RecurringMovement
        {
            Descricao = desc,
            AccountId = bankAccountId,
            ContaDestinoId = cartao.Id,
            Tipo = TipoMovimento.Transferencia,
            Valor = valor,
            Periodicidade = Periodicidade.Mensal,
            DataInicio = data,
            DataFim = data,
            NumOcorrencias = 1,
            Estado = EstadoRecorrencia.Ativo,
        };
        db.RecurringMovements.Add(rec);
        // This save must come first, because it assigns rec.Id, which the occurrence below
        // references.
        await db.SaveChangesAsync(ct);

        db.RecurringOccurrences.Add(new RecurringOccurrence
        {
            RecurringMovementId = rec.Id,
            DataPrevista = data,
            Estado = EstadoOcorrencia.Pendente,
        });
        // Stores the one expected occurrence as pending on the payment date.
        await db.SaveChangesAsync(ct);
    }
}
