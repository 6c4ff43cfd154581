namespace FinancasPessoais.Core.Services;

public interface ICreditService
{
    /// <summary>Lista todos os créditos com estado calculado para a UI.</summary>
    Task<IReadOnlyList<CreditSummary>> GetCreditsAsync(CancellationToken ct = default);
}
