using System;
using System.Collections.Generic;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services
{
    /// <summary>
    /// Um ponto do Histórico: o fim do mês, o saldo de CADA conta e o total —
    /// exatamente o que alimenta a tabela e o gráfico da página Histórico.
    /// </summary>
    public record HistoricoRow(DateOnly FimMes, IReadOnlyList<decimal> SaldosPorConta, decimal Total);

    /// <summary>
    /// Janela do Histórico: as contas do gráfico (na ordem em que aparecem) e uma
    /// linha por mês, com o saldo de cada conta e o total — a tela Histórico inteira,
    /// num único snapshot que o cliente fatia por conta/intervalo/granularidade.
    /// </summary>
    public record HistoricoSnapshot(IReadOnlyList<Account> Contas, IReadOnlyList<HistoricoRow> Linhas);
}
