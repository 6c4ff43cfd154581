using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface ICreditFacilityRepository
{
    Task<IReadOnlyList<CreditFacility>> GetAllAsync(CancellationToken ct = default);
    Task<CreditFacility?> GetByAccountIdAsync(int accountId, CancellationToken ct = default);
    Task SetNextPaymentDateAsync(int facilityId, DateOnly data, CancellationToken ct = default);
    Task<CreditFacility> AddAsync(CreditFacility facility, CancellationToken ct = default);
    Task UpdateAsync(CreditFacility facility, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
