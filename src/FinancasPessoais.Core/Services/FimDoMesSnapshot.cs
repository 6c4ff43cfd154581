/*
 * Holds an end-of-month forecast as account groups keyed by account type. Every subtotal and total
 * is a sum recomputed on each read, first over a group's accounts and then over the groups.
 */
using FinancasPessoais.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services
{
    /// <summary>
    /// Grupo de contas de um mesmo <see cref="TipoConta"/> com o agregado de
    /// saldo atual e de fim do mês (aplicado o efeito das recorrências).
    /// </summary>
    public record AccountTypeForecast(TipoConta Tipo, IReadOnlyList<AccountForecast> Accounts)
    {
        /// <summary>
        /// Plural label for section headers; a type without a label falls back to the enum name.
        /// </summary>
        public string TipoLabel => Tipo switch
        {
            TipoConta.Bancaria => "Bancárias",
            TipoConta.Pessoal => "Pessoais",
            TipoConta.Investimento => "Investimentos",
            TipoConta.LinhaCredito => "Linhas de crédito",
            TipoConta.CartaoCredito => "Cartões de crédito",
            TipoConta.Credito => "Créditos",
            TipoConta.Externa => "Externas",
            _ => Tipo.ToString(),
        };

        public decimal SubtotalAtual => Accounts.Sum(a => a.SaldoAtual);
        public decimal SubtotalFimMes => Accounts.Sum(a => a.SaldoFimMes);
        public decimal SubtotalEfeitoReceitas => Accounts.Sum(a => a.EfeitoReceitas);
        public decimal SubtotalEfeitoDespesas => Accounts.Sum(a => a.EfeitoDespesas);
        /// <summary>
        /// Sums EfeitoPendentes, a separate property of each account forecast, not the two
        /// subtotals above.
        /// </summary>
        public decimal SubtotalEfeito => Accounts.Sum(a => a.EfeitoPendentes);
    }

    public record FimDoMesSnapshot(
        IReadOnlyList<AccountTypeForecast> Grupos,
        DateOnly Hoje,
        DateOnly FimMes)
    {
        /// <summary>
        /// Grand totals add the group subtotals, so an empty group list gives zero everywhere.
        /// </summary>
        public decimal TotalAtual => Grupos.Sum(g => g.SubtotalAtual);
        public decimal TotalFimMes => Grupos.Sum(g => g.SubtotalFimMes);
        public decimal TotalEfeitoReceitas => Grupos.Sum(g => g.SubtotalEfeitoReceitas);
        public decimal TotalEfeitoDespesas => Grupos.Sum(g => g.SubtotalEfeitoDespesas);
        public decimal TotalEfeito => Grupos.Sum(g => g.SubtotalEfeito);
    }
}
