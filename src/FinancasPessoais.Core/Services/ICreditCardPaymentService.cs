namespace FinancasPessoais.Core.Services;

/// <summary>Pagamento de fatura de cartão de crédito a partir de uma conta bancária.</summary>
public interface ICreditCardPaymentService
{
    /// <summary>Regista o pagamento da fatura.</summary>
    Task RegisterPaymentAsync(int cardId, int bankAccountId, decimal valor, DateOnly data, CancellationToken ct = default);

    /// <summary>Agenda o pagamento da fatura para a data indicada.</summary>
    Task SchedulePaymentAsync(int cardId, int bankAccountId, decimal valor, DateOnly data, string? descricao = null, CancellationToken ct = default);
}
