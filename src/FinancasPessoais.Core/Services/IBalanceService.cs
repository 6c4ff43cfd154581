/*
 * Five snapshot queries, each given its reference date by the caller as today; GetHistoricoAsync
 * also takes a month count that defaults to 24.
 */
namespace FinancasPessoais.Core.Services;

public interface IBalanceService
{
    Task<SituacaoAtualSnapshot> GetSituacaoAtualAsync(DateOnly today, CancellationToken ct = default);
    Task<FimDoMesSnapshot> GetFimDoMesAsync(DateOnly today, CancellationToken ct = default);
    Task<DisponibilidadesSnapshot> GetDisponibilidadesAsync(DateOnly today, CancellationToken ct = default);
    Task<HistoricoSnapshot> GetHistoricoAsync(DateOnly today, int meses = 24, CancellationToken ct = default);
    Task<PatrimonioSnapshot> GetPatrimonioAsync(DateOnly today, CancellationToken ct = default);
}
