/*
 * Builds a French-system loan schedule. A fixed instalment is computed once from the annuity
 * formula, then each month splits it into interest on the remaining balance and principal, and the
 * final month absorbs rounding drift. Each row also carries stamp duty on the interest and a flat
 * commission.
 */
using System;
using System.Collections.Generic;

namespace FinancasPessoais.Core.Services;

public static class AmortizationCalculator
{
    /// <summary>
    /// Calcula tabela francesa (prestação fixa, amortização crescente).
    /// Taxa anual em % (ex: 5.5 → 5.5% a.a.).
    /// </summary>
    public static (decimal PrestacaoMensal,
                   List<AmortizationRow> Tabela)
        Frances(decimal capital,
                decimal taxaAnualPercent,
                int prazoMeses,
                DateOnly primeiraPrestacao,
                int numeroInicial = 1,
                decimal impostoSeloPercent = 0m,
                decimal comissao = 0m)
    {
        var tabela = new List<AmortizationRow>();
        if (capital <= 0 || prazoMeses <= 0)
            return (0m, tabela);

        // Example: 12% a year gives a monthly rate of 0.01, so 1000 over 12 months gives an
        // instalment of 88.85.
        var taxaMensal = taxaAnualPercent / 100m / 12m;
        decimal prestacao = taxaMensal == 0
            ? Math.Round(capital / prazoMeses, 2)
            : Math.Round(capital * taxaMensal / (1m - Pow(1m + taxaMensal, -prazoMeses)),
                         2);

        decimal saldoRestante = capital;
        var data              = primeiraPrestacao;

        for (int i = 1; i <= prazoMeses; i++)
        {
            // In that example, month one charges 10.00 interest, amortizes 78.85 and leaves
            // 921.15.
            decimal juros    = Math.Round(saldoRestante * taxaMensal,    2);
            decimal amort, prest;

            if (i == prazoMeses)
            {
                // última prestação: liquidar toda a dívida (compensar arredondamentos)
                amort = saldoRestante;
                // Because of this, the last row's instalment can differ from the fixed value that
                // is returned.
                prest = juros + amort;
            }
            else
            {
                amort = prestacao - juros;
                prest = prestacao;
            }

            saldoRestante = Math.Round(saldoRestante - amort, 2);
            // Clamped so a row never shows a negative balance.
            if (saldoRestante < 0m) saldoRestante = 0m;

            // Stamp duty applies to the interest only, not to the whole instalment.
            decimal selo = Math.Round(juros * impostoSeloPercent / 100m, 2);
            tabela.Add(new AmortizationRow(
                numeroInicial + i - 1,
                data,
                prest,
                juros,
                amort,
                selo,
                comissao,
                saldoRestante));

            data = data.AddMonths(1);
        }

        return (prestacao, tabela);
    }

    private static decimal Pow(decimal baseValue, int exp)
    {
        if (exp == 0) return 1m;
        bool neg = exp < 0;
        int absExp = Math.Abs(exp);
        decimal result = 1m;
        for (int i = 0; i < absExp; i++)
            result *= baseValue;
        // A negative exponent takes the reciprocal of the positive power, which is built by
        // repeated multiplication.
        return neg ? 1m / result : result;
    }
}
