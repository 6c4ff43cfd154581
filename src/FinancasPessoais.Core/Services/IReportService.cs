using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Services;

/// <summary>Métodos de leitura para os relatórios do cofre.</summary>
public interface IReportService
{
    /// <summary>Totais por categoria/subcategoria no intervalo, para o tipo indicado. <paramref name="designacao"/> opcional; null = sem filtro.</summary>
    Task<CategoryReport> GetCategoryBreakdownAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, string? designacao = null, CancellationToken ct = default);

    /// <summary>Movimentos individuais de uma categoria (e opcionalmente subcategoria) no intervalo.</summary>
    Task<IReadOnlyList<MovementDetailLine>> GetCategoryMovementsAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, string categoria, string? designacao = null, string? subcategoria = null, CancellationToken ct = default);

    /// <summary>Movimentos do período filtrados por designação.</summary>
    Task<IReadOnlyList<MovementDetailLine>> GetDesignationMovementsAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, string designacao, CancellationToken ct = default);

    /// <summary>Movimentos de receita e despesa do período. <paramref name="designacao"/> opcional.</summary>
    Task<IReadOnlyList<MovementDetailLine>> GetIncomeExpenseMovementsAsync(DateOnly de, DateOnly ate, string? designacao = null, CancellationToken ct = default);

    /// <summary>Despesa vs receita por mês no intervalo.</summary>
    Task<IncomeExpenseReport> GetIncomeVsExpenseAsync(DateOnly de, DateOnly ate, string? designacao = null, CancellationToken ct = default);

    /// <summary>Totais agrupados por designação no intervalo.</summary>
    Task<DesignationReport> GetDesignationBreakdownAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, CancellationToken ct = default);

    /// <summary>Extrato de uma conta no intervalo.</summary>
    Task<AccountStatementReport> GetAccountStatementAsync(int accountId, DateOnly de, DateOnly ate, CancellationToken ct = default);

    /// <summary>Totais por categoria × mês no intervalo.</summary>
    Task<CategoryMonthlyReport> GetCategoryMonthlyAsync(DateOnly de, DateOnly ate, TipoMovimento tipo, CancellationToken ct = default);
}
