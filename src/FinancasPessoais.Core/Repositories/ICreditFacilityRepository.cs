using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface ICreditFacilityRepository
{
    Task<IReadOnlyList<CreditFacility>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Linha de crédito associada à conta-âncora. Null se a conta não tem linha associada.</summary>
    Task<CreditFacility?> GetByAccountIdAsync(int accountId, CancellationToken ct = default);

    /// <summary>Regista a próxima data de pagamento da facility.</summary>
    Task SetNextPaymentDateAsync(int facilityId, DateOnly data, CancellationToken ct = default);

    Task<CreditFacility> AddAsync(CreditFacility facility, CancellationToken ct = default);

    Task UpdateAsync(CreditFacility facility, CancellationToken ct = default);

    /// <summary>Remove sem verificar dependências.</summary>
    Task DeleteAsync(int id, CancellationToken ct = default);
}
