/*
 * Immutable monthly summary of income and expense per category, split between amounts already
 * posted and amounts still expected from recurrences. Every total and balance is derived on read
 * from the stored totals.
 */
using FinancasPessoais.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services
{
    public record CategoriaResumo(string CategoriaNome, decimal ValorLancado, decimal ValorRecorrente, decimal SectionTotal)
    {
        public decimal ValorFinal => ValorLancado + ValorRecorrente;
        /// <summary>
        /// Share of the section total. For example, 120 posted plus 30 recurring against a section
        /// total of 600 gives 25. A section total of zero or less gives 0.
        /// </summary>
        public double Percentual => SectionTotal > 0
            ? (double)(ValorFinal / SectionTotal) * 100.0
            : 0.0;
    }

    public record DisponibilidadesSnapshot(
        IReadOnlyList<CategoriaResumo> Receitas,
        IReadOnlyList<CategoriaResumo> Despesas,
        decimal TotalReceitasLancadas,
        decimal TotalReceitasRecorrentes,
        decimal TotalDespesasLancadas,
        decimal TotalDespesasRecorrentes,
        DateOnly InicioMes,
        DateOnly FimMes)
    {
        public decimal TotalReceitas => TotalReceitasLancadas + TotalReceitasRecorrentes;
        public decimal TotalDespesas => TotalDespesasLancadas + TotalDespesasRecorrentes;
        public decimal SaldoLancado => TotalReceitasLancadas - TotalDespesasLancadas;
        public decimal SaldoRecorrente => TotalReceitasRecorrentes - TotalDespesasRecorrentes;
        public decimal SaldoFinal => TotalReceitas - TotalDespesas;

        public decimal Liquido => SaldoFinal;
    }
}
