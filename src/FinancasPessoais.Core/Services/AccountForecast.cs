/*
 * Holds an account's forecast figures; EfeitoPendentes is the sum of EfeitoReceitas and
 * EfeitoDespesas.
 */
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

public record AccountForecast(
    Account Account,
    decimal SaldoAtual,
    decimal SaldoFimMes,
    decimal EfeitoReceitas,
    decimal EfeitoDespesas)
{
    public decimal EfeitoPendentes => EfeitoReceitas + EfeitoDespesas;
}
