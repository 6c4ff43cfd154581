namespace FinancasPessoais.Core.Services;

public interface ICreditPaymentService
{
    /// <summary>Regista um pagamento de prestação da facility a partir da conta bancária indicada.</summary>
    Task<CreditPaymentResult> RegisterPaymentAsync(int facilityId, int bankAccountId, DateOnly data, CancellationToken ct = default);
}
