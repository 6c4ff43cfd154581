/*
 * Checks the summary screens against one shared seed whose figures can be worked by hand: current
 * balances by account type, month-end forecast, history, net worth, budget, availability and the
 * alert badge. Liability accounts show as negative balances, so a card purchase lowers the card's
 * figure and a payment to the loan raises it. Seed dates hang off the first and last day of the
 * current month, which fixes which movements count as this month's.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.ViewModels;
using FinancasPessoais.Desktop.Views;

namespace FinancasPessoais.Tests;

/// <summary>
/// Minhas Contas, Orçamento, Disponibilidades, Fim do mês, Histórico, Património e alertas (J01, J02,
/// J40–J45) sobre: Banco (1000), cartão Visa e crédito Casa (10000 em dívida); três meses de movimentos,
/// um no último dia do mês passado e uma transferência Banco → Casa neste mês.
/// </summary>
public class OverviewTests
{
    private static readonly DateOnly Hoje = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Mes is the first day of the current month and FimMes its last; seed dates built from them
    /// sit on either side of a month boundary.
    /// </summary>
    private static readonly DateOnly Mes = new(Hoje.Year, Hoje.Month, 1);
    private static readonly DateOnly FimMes = Mes.AddMonths(1).AddDays(-1);

    private record Dados(Account Banco, Account Visa, Account Casa);

    /// <summary>
    /// Balances traced from this seed: Banco 1000 + 500 - 100 - 50 - 200 = 1150, the card -30, and
    /// the loan -(10000 - 200) = -9800.
    /// </summary>
    private static async Task<Dados> SeedAsync()
    {
        TestHost.NewDatabase();
        var contas = TestHost.Get<IAccountRepository>();
        var banco = await contas.AddAsync(new Account { Nome = "Banco", Tipo = TipoConta.Bancaria, SaldoInicial = 1000 });
        var visa = await contas.AddAsync(new Account { Nome = "Visa", Tipo = TipoConta.CartaoCredito });
        var casa = await contas.AddAsync(new Account { Nome = "Casa", Tipo = TipoConta.Credito, SaldoInicial = 10000 });
        await Mov(banco, TipoMovimento.Entrada, 500, Mes.AddMonths(-2), "Rendas");
        await Mov(banco, TipoMovimento.Saida, 100, Mes.AddDays(-1), "Supermercado");
        await Mov(banco, TipoMovimento.Saida, 50, Mes, "Supermercado");
        await Mov(visa, TipoMovimento.CompraCartao, 30, Mes, "Restaurantes");
        await TestHost.Get<ITransferRepository>().CreateAsync(banco.Id, casa.Id, 200, Mes, "Prestação");
        return new Dados(banco, visa, casa);
    }

    /// <summary>
    /// Id of the first subcategory with that name among all options.
    /// </summary>
    private static async Task<int> Sub(string nome) =>
        (await TestHost.Get<ISubcategoryRepository>().GetAllOptionsAsync()).First(s => s.Name == nome).Id;

    /// <summary>
    /// The description doubles as the subcategory name, and a single split takes the full value.
    /// </summary>
    private static async Task Mov(Account conta, TipoMovimento tipo, decimal valor, DateOnly data, string sub) =>
        await TestHost.Get<IMovementRepository>().AddAsync(
            new Movement { AccountId = conta.Id, Tipo = tipo, Valor = valor, Data = data, Descricao = sub },
            [new MovementSplitInput(await Sub(sub), valor)]);

    /// <summary>
    /// An active monthly recurrence that starts on the given date and falls on its day of the
    /// month, with an optional transfer destination, subcategory and days of warning.
    /// </summary>
    private static async Task Recorrente(Account conta, TipoMovimento tipo, decimal valor, DateOnly data,
        int? destino = null, string? sub = null, int aviso = 0) =>
        await TestHost.Get<IRecurringMovementRepository>().AddAsync(new RecurringMovement
        {
            Descricao = "Rec " + valor, AccountId = conta.Id, ContaDestinoId = destino, Tipo = tipo, Valor = valor,
            SubcategoryId = sub is null ? null : await Sub(sub), Periodicidade = Periodicidade.Mensal,
            DiaMes = data.Day, DataInicio = data, AvisoDiasAntes = aviso, Estado = EstadoRecorrencia.Ativo,
        });

    [Fact]
    public async Task J01_SituacaoAtual_GroupsWithLiabilitiesNegative_TotalAndMonthChange()
    {
        await SeedAsync();
        var vm = TestHost.Get<SituacaoAtualViewModel>();
        await vm.LoadAsync();

        var saldo = vm.Grupos.SelectMany(g => g.Accounts).ToDictionary(b => b.Account.Nome);
        Assert.Equal([TipoConta.Bancaria, TipoConta.CartaoCredito, TipoConta.Credito], vm.Grupos.Select(g => g.Tipo).OrderBy(t => t));
        Assert.Equal((1150m, -250m), (saldo["Banco"].SaldoAtual, saldo["Banco"].VariacaoMes));   // o dia 1 conta, o dia anterior não
        Assert.Equal((-30m, -30m), (saldo["Visa"].SaldoAtual, saldo["Visa"].VariacaoMes));        // dívida a negativo
        Assert.Equal((-9800m, 200m), (saldo["Casa"].SaldoAtual, saldo["Casa"].VariacaoMes));     // pagar a dívida sobe
        // Total 1150 - 30 - 9800 = -8680; month change -250 - 30 + 200 = -80.
        Assert.Equal((-8680m, -80m), (vm.Total, vm.VariacaoMes));
    }

    [AvaloniaFact]
    public async Task J02_ClickOnAccount_OpensMovementsFilteredToIt()
    {
        var d = await SeedAsync();
        var window = new MainWindow();
        window.Show();
        var tabs = window.FindControl<TabControl>("Tabs")!;
        var movements = (MovementsViewModel)window.FindControl<MovementsView>("MovementsView")!.DataContext!;

        // The request on the summary view model alone must switch the window to the Movements tab
        // filtered to the card account; the wait covers the asynchronous reload.
        TestHost.Get<SituacaoAtualViewModel>().RequestOpenAccount(d.Visa.Id);

        await TestHost.Until(() => movements.SelectedConta?.Id == d.Visa.Id && movements.Movements.Count == 1);
        Assert.Same(window.FindControl<TabItem>("MovimentosTab"), tabs.SelectedItem);
        Assert.Equal(d.Visa.Id, movements.Movements[0].AccountId);
    }

    [Fact]
    public async Task J40_Budgets_SavedReloadedAndExceededFlagged()
    {
        await SeedAsync();
        var vm = TestHost.Get<BudgetViewModel>();
        await vm.LoadAsync();
        vm.Despesas.First(r => r.Nome == "Alimentação").Orcamento = 60;   // realizado 80 (50 + 30 do cartão)
        vm.Despesas.First(r => r.Nome == "Transportes").Orcamento = 100;
        await vm.SaveCommand.ExecuteAsync(null);

        // A second instance loaded from scratch shows the budgets were stored, not just held in
        // memory.
        var outra = TestHost.Get<BudgetViewModel>();
        await outra.LoadAsync();
        var alimentacao = outra.Despesas.First(r => r.Nome == "Alimentação");
        var transportes = outra.Despesas.First(r => r.Nome == "Transportes");
        Assert.Equal((60m, 80m, true), (alimentacao.Orcamento, alimentacao.Realizado, alimentacao.AlertaExcesso));
        Assert.Equal((100m, false), (transportes.Orcamento, transportes.AlertaExcesso));
        Assert.Equal((160m, 80m), (outra.TotalOrcamentoDespesas, outra.TotalRealizadoDespesas));
    }

    [AvaloniaFact]
    public async Task J41_Historico_MonthEndsInTableChartAndCsv()
    {
        await SeedAsync();
        var vm = TestHost.Get<HistoricoViewModel>();
        var csv = Path.Combine(TestHost.Root, "historico.csv");
        var window = new Window { Content = new HistoricoView { DataContext = vm } };
        window.Show();
        await vm.AtualizarAsync();
        Dispatcher.UIThread.RunJobs();      // a tabela desenha as linhas
        vm.PickSaveFileAsync = _ => Task.FromResult<string?>(csv);
        await vm.ExportarCsvCommand.ExecuteAsync(null);

        Assert.Equal(4, vm.Series.Length);  // três contas e o total
        Assert.Equal([FimMes, Mes.AddDays(-1), Mes.AddMonths(-1).AddDays(-1)], vm.Linhas.Select(l => l.FimMes));
        // This month's row equals the current balances; last month's Banco is 1000 + 500 - 100 =
        // 1400, and the card and loan are untouched.
        Assert.Equal([1150m, -30m, -9800m], vm.Linhas[0].SaldosPorConta);
        Assert.Equal([1400m, 0m, -10000m], vm.Linhas[1].SaldosPorConta);   // o último dia do mês ainda é desse mês
        var linhas = File.ReadAllLines(csv);
        // Any leading byte order mark is trimmed before the header is compared.
        Assert.Equal("Fim do mês;Banco;Visa;Casa;Total", linhas[0].TrimStart('\uFEFF'));
        Assert.StartsWith($"{Mes.AddDays(-1):yyyy-MM-dd};", linhas[2]);
        Assert.Equal(4, linhas.Length);
    }

    [Fact]
    public async Task J42_Patrimonio_TotalsAndMonthWindow()
    {
        var d = await SeedAsync();
        // An extra entry nine months back widens the history to ten month ends.
        await Mov(d.Banco, TipoMovimento.Entrada, 20, Mes.AddMonths(-9), "Rendas");
        var vm = TestHost.Get<PatrimonioViewModel>();
        await vm.LoadAsync();
        Assert.Equal(10, vm.Linhas.Count);

        // Six months keeps this month's end and the five before it.
        await vm.SelectMesesCommand.ExecuteAsync(6);

        Assert.Equal(6, vm.Linhas.Count);
        Assert.Equal(Mes.AddMonths(-4).AddDays(-1), vm.Linhas[^1].FimMes);
        // Assets 1150 + 20 = 1170, liabilities 9800 + 30 = 9830, net 1170 - 9830 = -8660.
        Assert.Equal((1170m, 9830m, -8660m), (vm.Ativos, vm.Passivos, vm.Liquido));
        // Last month's end: Banco 1400 + 20, card 0, loan -10000, so -8580 and a change of -80.
        Assert.Equal((-8660m, -8580m, -80m), (vm.Actual, vm.Anterior, vm.Delta));
        Assert.Equal(3, vm.Series.Length);
    }

    [Fact]
    public async Task J43_FimDoMes_AddsPendingRecurringWithLiabilitySign()
    {
        var d = await SeedAsync();
        await Recorrente(d.Banco, TipoMovimento.Saida, 70, FimMes, sub: "Renda/Prestação");
        await Recorrente(d.Banco, TipoMovimento.Transferencia, 200, FimMes, destino: d.Casa.Id);
        await Recorrente(d.Banco, TipoMovimento.Saida, 999, FimMes.AddDays(1));   // já no mês seguinte
        // Occurrences are created when the agenda loads, so it runs before the month-end screen.
        await TestHost.Get<AgendaViewModel>().LoadAsync();                       // gera as ocorrências

        var vm = TestHost.Get<FimDoMesViewModel>();
        await vm.LoadAsync();

        var conta = vm.Grupos.SelectMany(g => g.Accounts).ToDictionary(f => f.Account.Nome);
        // Banco loses the 70 expense and the 200 transfer, 1150 - 270 = 880; the 999 falls next
        // month and is left out.
        Assert.Equal((0m, -270m, 880m), (conta["Banco"].EfeitoReceitas, conta["Banco"].EfeitoDespesas, conta["Banco"].SaldoFimMes));
        // The same 200 reaches the loan as income, taking it from -9800 to -9600.
        Assert.Equal((200m, -9600m), (conta["Casa"].EfeitoReceitas, conta["Casa"].SaldoFimMes));
        // Month-end total 880 - 30 - 9600 = -8750.
        Assert.Equal((-8680m, -8750m, FimMes), (vm.TotalAtual, vm.TotalFimMes, vm.FimMes));
    }

    [AvaloniaFact]
    public async Task J44_Badge_CountsTodaysAlertsAndFollowsTheAgenda()
    {
        var d = await SeedAsync();
        // With two days of warning, today's 35 alerts now, while the 40 five days away is not yet
        // inside its window.
        await Recorrente(d.Banco, TipoMovimento.Saida, 35, Hoje, aviso: 2);
        await Recorrente(d.Banco, TipoMovimento.Saida, 40, Hoje.AddDays(5), aviso: 2);   // ainda sem aviso
        var window = new MainWindow();
        window.Show();
        var badge = window.FindControl<TextBlock>("AlertsBadgeText")!;
        await TestHost.Until(() => badge.Text == "⚠ 1 alerta");
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();      // o arranque acabou de contar

        var agenda = TestHost.Get<AgendaViewModel>();
        // Confirming today's occurrence from the agenda must update the badge in the open window.
        await agenda.ConfirmCommand.ExecuteAsync(agenda.Ocorrencias.First(o => o.DataPrevista == Hoje));

        await TestHost.Until(() => badge.Text == "⚠ 0 alertas");
    }

    [Fact]
    public async Task J45_Disponibilidades_PostedAndRecurringPerCategory_WithoutTransfers()
    {
        var d = await SeedAsync();
        await Recorrente(d.Banco, TipoMovimento.Saida, 70, FimMes, sub: "Renda/Prestação");
        await Recorrente(d.Banco, TipoMovimento.Transferencia, 300, FimMes, destino: d.Casa.Id);
        await TestHost.Get<AgendaViewModel>().LoadAsync();

        var vm = TestHost.Get<DisponibilidadesViewModel>();
        await vm.LoadAsync();

        // Only this month's posted expenses count, 50 + 30 under Alimentação, plus the pending 70
        // under Habitação; the posted 200 and recurring 300 transfers are left out.
        Assert.Equal([("Alimentação", 80m, 0m), ("Habitação", 0m, 70m)],
            vm.Despesas.Select(c => (c.CategoriaNome, c.ValorLancado, c.ValorRecorrente)).OrderBy(c => c.CategoriaNome));
        Assert.Empty(vm.Receitas);   // o salário foi há dois meses
        // Net is -(80 + 70) = -150.
        Assert.Equal((80m, 70m, -150m), (vm.TotalDespesasLancadas, vm.TotalDespesasRecorrentes, vm.Liquido));
    }
}
