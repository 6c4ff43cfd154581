/*
 * Checks ReportService against a freshly seeded database. Each test calls ReportSeed.SeedAsync,
 * which opens a new data file, and then compares the service's totals, percentages, month rows and
 * balances with sums worked out from the seeded 2025 movements. Together the tests fix which
 * movements count as income or expense, how a date range maps to months, and how the designation
 * filter matches.
 */
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Tests;

/// <summary>As regras do ReportService sobre uma base de dados real (ReportSeed: 2025, duas contas).</summary>
public class ReportServiceTests
{
    private static IReportService Reports => TestHost.Get<IReportService>();
    private static DateOnly D(int mes, int dia) => new(2025, mes, dia);

    [Fact]
    public async Task PernasEContrapartidasDeTransferencia_FicamDeFora_SemCategoriaConta()
    {
        // The extra movement of 1 April splits 100 into 25 with no subcategory and 75 sent to the
        // wallet. April's only expense is therefore the 25, a single Sem categoria line at 100
        // percent. The income checks show that neither that 75 counterpart nor the 200
        // Levantamento transfer of 5 March reaches receipts.
        var (banco, carteira) = await ReportSeed.SeedAsync();
        // Um split com uma linha de transferência: a linha e o movimento-contrapartida não são despesa nem receita.
        await TestHost.Get<IMovementRepository>().AddAsync(
            new Movement { AccountId = banco.Id, Data = D(4, 1), Tipo = TipoMovimento.Saida, Valor = 100m, Descricao = "Misto" },
            [new MovementSplitInput(null, 25m), new MovementSplitInput(null, 75m, carteira.Id)]);

        var despesas = await Reports.GetCategoryBreakdownAsync(D(4, 1), D(4, 30), TipoMovimento.Saida);
        Assert.Equal(("Sem categoria", 25m, 100d), (despesas.Linhas.Single().Categoria, despesas.Total, despesas.Linhas[0].Percentagem));
        Assert.Equal(["Rendimentos"], (await Reports.GetCategoryBreakdownAsync(D(3, 1), D(4, 30), TipoMovimento.Entrada))
            .Linhas.Select(l => l.Categoria));
        Assert.DoesNotContain((await Reports.GetDesignationBreakdownAsync(D(1, 1), D(4, 30), TipoMovimento.Saida)).Linhas,
            l => l.Designacao == "Levantamento");
        Assert.Equal(0m, (await Reports.GetIncomeVsExpenseAsync(D(4, 1), D(4, 30))).Linhas.Single().Receitas);
    }

    [Fact]
    public async Task Percentagens_SomamCem_SubcategoriasDentroDaCategoria()
    {
        await ReportSeed.SeedAsync();
        // Expenses from January to March are 100 + 50 + 40 + 30 = 220. Alimentação gathers 100 +
        // 50 plus the 20 Supermercado share of Pingo Doce, so it holds 170, about 77.27 percent.
        var r = await Reports.GetCategoryBreakdownAsync(D(1, 1), D(3, 31), TipoMovimento.Saida);

        Assert.Equal(100d, r.Linhas.Sum(l => l.Percentagem), 6);
        var alimentacao = r.Linhas[0];
        Assert.Equal(("Alimentação", 170m), (alimentacao.Categoria, alimentacao.Valor));
        Assert.Equal(170m / 220m * 100m, (decimal)alimentacao.Percentagem, 6);
        Assert.Equal(("Supermercado", 170m), (alimentacao.Subcategorias.Single().Subcategoria, alimentacao.Subcategorias[0].Valor));
        // Only the 10 Farmácia share of the 30 Pingo Doce movement appears, so category movements
        // carry the split value.
        var saude = await Reports.GetCategoryMovementsAsync(D(1, 1), D(3, 31), TipoMovimento.Saida, "Saúde");
        Assert.Equal(("Pingo Doce", 10m), (saude.Single().Descricao, saude[0].Valor));
    }

    [Fact]
    public async Task MesesDoIntervalo_DoDiaUmAteAoFimInclusive_ComTiposAlargados()
    {
        var (banco, _) = await ReportSeed.SeedAsync();
        await ReportSeed.Add(banco, 2, 28, TipoMovimento.CompraCartao, 5m, "Compra");
        await ReportSeed.Add(banco, 2, 28, TipoMovimento.Reembolso, 7m, "Devolução");

        // Rows are dated on day one of each month, but movements are filtered by the exact range.
        // The rent of 20 January and the Reembolso count as income, while the rent of 20 March
        // falls outside. Expenses come to 0, then 50 + 40 + 5 (CompraCartao counts as an expense),
        // then 30 from the last day.
        var r = await Reports.GetIncomeVsExpenseAsync(D(1, 15), D(3, 3));
        Assert.Equal([D(1, 1), D(2, 1), D(3, 1)], r.Linhas.Select(l => l.Mes));
        Assert.Equal([600m, 7m, 0m], r.Linhas.Select(l => l.Receitas));    // a renda de 20/03 fica de fora
        Assert.Equal([0m, 95m, 30m], r.Linhas.Select(l => l.Despesas));   // 10/01 fora; 03/03 (o último dia) dentro

        var mensal = await Reports.GetCategoryMonthlyAsync(D(1, 15), D(3, 3), TipoMovimento.Saida);
        Assert.Equal(r.Linhas.Select(l => l.Mes), mensal.Meses);
        Assert.Equal([0m, 5m, 0m], mensal.Linhas.Single(l => l.Categoria == "Sem categoria").ValoresPorMes);
    }

    [Fact]
    public async Task Extrato_SaldoInicialDosMovimentosAnteriores_PassivoComSinalInvertido()
    {
        var (banco, _) = await ReportSeed.SeedAsync();
        // The opening balance adds every movement before 1 March to the starting 1000: 1000 + 600
        // - 100 - 50 = 1450.
        var r = await Reports.GetAccountStatementAsync(banco.Id, D(3, 1), D(3, 4));
        Assert.Equal(1000m + 600m - 100m - 50m, r.SaldoInicial);
        Assert.Equal(r.SaldoInicial - 30m, r.SaldoFinal);   // 05/03 e 20/03 ficam depois do fim

        var cartao = await TestHost.Get<IAccountRepository>().AddAsync(new Account { Nome = "Visa", Tipo = TipoConta.CartaoCredito });
        await ReportSeed.Add(cartao, 1, 5, TipoMovimento.CompraCartao, 80m, "Loja");
        await ReportSeed.Add(cartao, 2, 5, TipoMovimento.Saida, 30m, "Pagamento");
        // On a credit card the purchase of 80 makes the opening balance -80, and the Saida payment
        // of 30 appears as +30, leaving -50.
        var c = await Reports.GetAccountStatementAsync(cartao.Id, D(2, 1), D(2, 28));
        Assert.Equal((-80m, 30m, -50m), (c.SaldoInicial, c.Linhas.Single().Valor, c.SaldoFinal));
    }

    [Fact]
    public async Task FiltroDeDesignacao_PelaDescricaoSemDistinguirMaiusculas()
    {
        await ReportSeed.SeedAsync();
        var r = await Reports.GetCategoryBreakdownAsync(D(1, 1), D(3, 31), TipoMovimento.Saida, "continente");
        Assert.Equal(150m, r.Total);
        Assert.Equal(100m, (await Reports.GetIncomeVsExpenseAsync(D(1, 1), D(3, 31), "CONTINENTE")).Linhas[0].Despesas);
        var pingo = await Reports.GetDesignationMovementsAsync(D(1, 1), D(3, 31), TipoMovimento.Saida, "Pingo Doce");
        Assert.Equal(["Alimentação › Supermercado", "Saúde › Farmácia"], pingo.Select(l => l.Categoria));
        // The prefix Cont matches nothing, so the filter compares the whole description.
        Assert.Empty(await Reports.GetIncomeExpenseMovementsAsync(D(1, 1), D(3, 31), "Cont"));
    }
}
