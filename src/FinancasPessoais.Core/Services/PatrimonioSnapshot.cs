using System;
using System.Collections.Generic;

namespace FinancasPessoais.Core.Services
{
    public record PatrimonioRow(DateOnly FimMes, decimal Ativos, decimal Passivos)
    {
        public decimal Liquido => Ativos - Passivos;
    }

    /// <summary>
    /// Ativos / passivos / líquido do patrimônio ao longo do tempo — igual à tela Histórico.
    ///
    /// Carregar o snapshot uma vez e fatiar as colunas (ativos/passivos/líquido) na UI,
    /// em vez de carregar três vezes a mesma janela.
    /// </summary>
    public record PatrimonioSnapshot(IReadOnlyList<PatrimonioRow> Linhas)
    {
        public bool HasData => Linhas.Count > 0;

        public decimal Ativos => Linhas.Count > 0 ? Linhas[Linhas.Count - 1].Ativos : 0m;

        public decimal Passivos => Linhas.Count > 0 ? Linhas[Linhas.Count - 1].Passivos : 0m;

        public decimal Liquido => Ativos - Passivos;
    }
}
