/*
 * Reads the budget status for a given month and applies budget values passed as an int-keyed
 * dictionary.
 */
namespace FinancasPessoais.Core.Services;

public interface IBudgetService
{
    Task<BudgetStatus> GetStatusAsync(DateOnly mes, CancellationToken ct = default);

    /// <summary>Aplica/atualiza os orçamentos indicados.</summary>
    Task SetBudgetsAsync(IReadOnlyDictionary<int, decimal> valores, CancellationToken ct = default);
}
