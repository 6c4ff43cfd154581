/*
 * Drives the agenda, credits and cards view models against a new database from TestHost, checking
 * both what they show and what the Core repositories and services store. Most tests seed data with
 * SeedAsync and then build view models through the Agenda and CreditsAsync helpers. These replace
 * the dialog delegates: alerts go into _alerts, confirmations return a fixed answer, the recurring
 * editor is filled by a callback, and the payment dialog is the real RegisterPaymentViewModel
 * accepted as proposed. The final tests call the occurrence service and AmortizationCalculator
 * directly to check date generation and the amortisation table.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.ViewModels;
using FinancasPessoais.Desktop.Views;

namespace FinancasPessoais.Tests;

/// <summary>J29–J39: Agenda (Início), Créditos e Cartões, pelos view models sobre o Core real.</summary>
public class AgendaCreditsCardsTests
{
    /// <summary>
    /// Re-read from DateTime.Today on every use, so expected dates follow the day the tests run.
    /// </summary>
    private static DateOnly Hoje => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Midnight of the given day, in the form the editor's date properties take.
    /// </summary>
    private static DateTimeOffset Dto(DateOnly d) => new(d.ToDateTime(TimeOnly.MinValue));

    /// <summary>
    /// Collects every message passed to the alert delegates, in order, so tests can assert on the
    /// text or assert that nothing was shown.
    /// </summary>
    private readonly List<string> _alerts = new();
    /// <summary>
    /// Last Resumo built by the payment dialog in PickPayment, kept so a refused payment can be
    /// checked even though no alert appears.
    /// </summary>
    private string? _resumo;
    /// <summary>
    /// Assigned by SeedAsync; a test that does not seed must not read them.
    /// </summary>
    private Account _ordem = null!, _poupanca = null!;
    private CreditFacility _loan = null!;

    /// <summary>Duas contas à ordem e um crédito de 10 000 € a 3 %, 24 prestações, selo 4 %, comissão 1,50 €.</summary>
    private async Task SeedAsync(DateOnly? proxima = null, decimal divida = 10000m)
    {
        // Each call starts from a new empty database, so tests do not share data.
        TestHost.NewDatabase();
        var accounts = TestHost.Get<IAccountRepository>();
        _ordem = await accounts.AddAsync(new Account { Nome = "Ordem", Tipo = TipoConta.Bancaria, SaldoInicial = 2000m });
        _poupanca = await accounts.AddAsync(new Account { Nome = "Poupança", Tipo = TipoConta.Bancaria, SaldoInicial = 500m });
        // The default due date of two days ahead keeps the instalment inside the agenda window and
        // not overdue; tests pass proxima to change that.
        _loan = await AddLoanAsync("Habitação", divida, proxima ?? Hoje.AddDays(2));
    }

    /// <summary>
    /// A loan is a credit-type account whose opening balance is the debt, plus a CreditFacility
    /// linked to it. The rate, term, stamp duty and commission are fixed, so the amounts asserted
    /// below come from these inputs.
    /// </summary>
    private static async Task<CreditFacility> AddLoanAsync(string nome, decimal divida, DateOnly proxima)
    {
        var conta = await TestHost.Get<IAccountRepository>().AddAsync(
            new Account { Nome = nome, Tipo = TipoConta.Credito, SaldoInicial = divida });
        return await TestHost.Get<ICreditFacilityRepository>().AddAsync(new CreditFacility
        {
            AccountId = conta.Id, TaxaAnual = 3m, PrazoMeses = 24, ImpostoSeloPercent = 4m,
            ComissaoProcessamento = 1.5m, DataProximaPrestacao = proxima
        });
    }

    /// <summary>
    /// Every recurring movement is charged to _ordem and created active; optional arguments set the
    /// transfer destination and an end by count or by date.
    /// </summary>
    private async Task<RecurringMovement> AddRecurringAsync(string descricao, TipoMovimento tipo, decimal valor,
        DateOnly inicio, Periodicidade p = Periodicidade.Mensal, int? destino = null, int? num = null, DateOnly? fim = null)
        => await TestHost.Get<IRecurringMovementRepository>().AddAsync(new RecurringMovement
        {
            Descricao = descricao, AccountId = _ordem.Id, ContaDestinoId = destino, Tipo = tipo, Valor = valor,
            Periodicidade = p, DataInicio = inicio, NumOcorrencias = num, DataFim = fim, Estado = EstadoRecorrencia.Ativo
        });

    /// <summary>A agenda como a vista a liga: o editor preenchido por <paramref name="fill"/>, alertas guardados.</summary>
    private AgendaViewModel Agenda(Action<RecurringEditorViewModel>? fill = null, bool confirma = true)
    {
        // A new view model is wired up on each call, and LoadAsync is left to the caller.
        var vm = TestHost.Get<AgendaViewModel>();
        vm.ShowAlertAsync = m => { _alerts.Add(m); return Task.CompletedTask; };
        vm.AskConfirmationAsync = _ => Task.FromResult(confirma);
        // Mimics the editor dialog: loads its options, applies the test's changes and returns the
        // model only when valid, so a null return means the dialog was cancelled.
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            fill?.Invoke(ed);
            return ed.IsValid ? ed.ApplyToModel() : null;
        };
        vm.PickPaymentAsync = PickPayment;
        // Any postponed instalment moves seven days after the date it is given; J35 relies on
        // this.
        vm.PickCreditDateAsync = (_, d) => Task.FromResult<DateOnly?>(d.AddDays(7));
        return vm;
    }

    /// <summary>O diálogo "Registar prestação" aceite como vem (conta e data propostas), se o permitir.</summary>
    private Task<PaymentChoice?> PickPayment(CreditSummary c, IReadOnlyList<Account> contas)
    {
        // The payment dialog must never offer a liability account as the source of the payment.
        Assert.DoesNotContain(contas, a => a.Tipo.EhPassivo());
        var dialogo = new RegisterPaymentViewModel(c, contas);
        _resumo = dialogo.Resumo;
        // Accepts the proposed account and date only when the dialog allows it; otherwise it
        // returns null, as if the user cancelled.
        return Task.FromResult(dialogo.IsValid ? dialogo.ToChoice() : null);
    }

    private async Task<CreditsViewModel> CreditsAsync(bool confirma = true)
    {
        var vm = TestHost.Get<CreditsViewModel>();
        vm.AlertAsync = m => { _alerts.Add(m); return Task.CompletedTask; };
        vm.ConfirmAsync = _ => Task.FromResult(confirma);
        vm.PickPaymentAsync = PickPayment;
        await vm.LoadAsync();
        // Selects the first credit so commands that act on the selection have a target;
        // FirstOrDefault leaves it null when there are none.
        vm.Selected = vm.Creditos.FirstOrDefault();
        return vm;
    }

    /// <summary>
    /// The window runs from a year back to two years ahead, so it covers every date these tests
    /// generate.
    /// </summary>
    private static async Task<IReadOnlyList<RecurringOccurrence>> OccurrencesAsync() =>
        await TestHost.Get<IRecurringOccurrenceService>().GetForPeriodAsync(Hoje.AddYears(-1), Hoje.AddYears(2));

    /// <summary>
    /// Single() fails the test if the seed produced more than one credit.
    /// </summary>
    private static async Task<CreditSummary> CreditAsync() => (await TestHost.Get<ICreditService>().GetCreditsAsync()).Single();

    [Fact]
    public async Task J29_Agenda_ListsNextOccurrencePerRecurringAndLoanInstalmentsDue()
    {
        // The loan is three days overdue, so it must still be listed and marked late.
        await SeedAsync(proxima: Hoje.AddDays(-3));
        // Due ten days past the agenda's look-ahead, so it must not appear among the instalments.
        await AddLoanAsync("Automóvel", 5000m, Hoje.AddDays(AgendaViewModel.DiasParaFrente + 10));
        await AddRecurringAsync("Renda", TipoMovimento.Saida, 650m, Hoje);
        await AddRecurringAsync("Salário", TipoMovimento.Entrada, 1500m, Hoje.AddDays(5));
        await AddRecurringAsync("Poupar", TipoMovimento.Transferencia, 200m, Hoje, destino: _poupanca.Id);

        var vm = Agenda();
        await vm.LoadAsync();

        // One row per recurring movement, showing only the next occurrence. Salário starts five
        // days ahead and is still listed.
        Assert.Equal(new[] { "Poupar", "Renda", "Salário" },
            vm.Ocorrencias.Select(o => o.RecurringMovement!.Descricao).OrderBy(d => d));
        Assert.Equal(Hoje, vm.Ocorrencias.Single(o => o.RecurringMovement!.Descricao == "Renda").DataPrevista);
        var prestacao = Assert.Single(vm.PrestacoesCredito);
        Assert.Equal("Habitação", prestacao.ContaNome);
        Assert.True(prestacao.EstaAtrasada);
        // The total adds up from the seed: interest 25 + capital 404.81 = 429.81 instalment, plus
        // stamp duty 1 and commission 1.50 = 432.31.
        Assert.Equal(432.31m, prestacao.Total);
        Assert.False(vm.Vazio);
    }

    [Fact]
    public async Task J30_NewRecurring_SavesExpenseIncomeAndTransfer()
    {
        await SeedAsync();
        // Accounts are taken from the editor's own list, because the editor matches selections
        // against those instances.
        Account Conta(RecurringEditorViewModel ed, Account a) => ed.Accounts.Single(x => x.Id == a.Id);
        void Base(RecurringEditorViewModel ed, string d, decimal v)
        { ed.Descricao = d; ed.SelectedAccount = Conta(ed, _ordem); ed.Valor = v; ed.DataInicio = Dto(Hoje); }

        // Creates three recurring movements through the New command: an expense with a subcategory
        // that ends after 12 occurrences, an income that ends a year ahead, and a weekly transfer
        // with a 5-day reminder.
        await Agenda(ed =>
        {
            // Credit accounts are not offered as the account of a recurring movement.
            Assert.DoesNotContain(ed.Accounts, a => a.Tipo == TipoConta.Credito);
            Base(ed, "Renda", 650m);
            ed.SelectedSubcategory = ed.SubcategoryOptions.First();
            ed.HasNumOcorrencias = true; ed.NumOcorrencias = 12;
        }).NewRecurringCommand.ExecuteAsync(null);
        await Agenda(ed =>
        {
            Base(ed, "Salário", 1500m); ed.Tipo = TipoMovimento.Entrada;
            ed.HasDataFim = true; ed.DataFim = Dto(Hoje.AddYears(1));
        }).NewRecurringCommand.ExecuteAsync(null);
        await Agenda(ed =>
        {
            Base(ed, "Poupar", 200m); ed.Tipo = TipoMovimento.Transferencia;
            ed.SelectedAccountDestino = Conta(ed, _poupanca); ed.Periodicidade = Periodicidade.Semanal; ed.AvisoDiasAntes = 5;
        }).NewRecurringCommand.ExecuteAsync(null);

        var saved = (await TestHost.Get<IRecurringMovementRepository>().GetAllAsync()).ToDictionary(r => r.Descricao);
        Assert.Equal((TipoMovimento.Saida, 650m, 12), (saved["Renda"].Tipo, saved["Renda"].Valor, saved["Renda"].NumOcorrencias));
        Assert.NotNull(saved["Renda"].SubcategoryId);
        Assert.Equal((TipoMovimento.Entrada, Hoje.AddYears(1)), (saved["Salário"].Tipo, saved["Salário"].DataFim));
        // A transfer is stored without a subcategory, even though the editor could hold one.
        Assert.Equal((_poupanca.Id, Periodicidade.Semanal, 5, (int?)null),
            (saved["Poupar"].ContaDestinoId, saved["Poupar"].Periodicidade, saved["Poupar"].AvisoDiasAntes, saved["Poupar"].SubcategoryId));
        // This new view model has not called LoadAsync; the assertion expects its list to already
        // hold the three occurrences.
        Assert.Equal(3, Agenda().Ocorrencias.Count);
    }

    [Fact]
    public async Task J30_Editor_RefusesMissingDescriptionAccountValueAndTransferToSameAccount()
    {
        await SeedAsync();
        // The editor is built directly with the two accounts, with no dialog, to step through its
        // validation rules one at a time.
        var ed = new RecurringEditorViewModel(new[] { _ordem, _poupanca }, TestHost.Get<ISubcategoryRepository>());
        ed.SelectedAccount = _ordem; ed.Valor = 10m;
        Assert.False(ed.IsValid);                       // sem descrição
        ed.Descricao = "Ginásio"; ed.Valor = 0m;
        Assert.False(ed.IsValid);                       // valor 0
        ed.Valor = 10m;
        Assert.True(ed.IsValid);
        ed.Tipo = TipoMovimento.Transferencia;
        Assert.False(ed.IsValid);                       // sem destino
        ed.SelectedAccountDestino = _ordem;
        Assert.False(ed.IsValid);                       // destino = origem
        ed.SelectedAccountDestino = _poupanca;
        Assert.True(ed.IsValid);
    }

    [Fact]
    public async Task J31_Edit_MovesNextOccurrence_AndAlertsWhenDateTaken()
    {
        await SeedAsync();
        var r = await AddRecurringAsync("Renda", TipoMovimento.Saida, 650m, Hoje);
        // The edit raises the value and moves the next occurrence four days ahead; the occurrence
        // must then be marked Adiado.
        var vm = Agenda(ed => { ed.Valor = 675m; ed.ProximaOcorrenciaData = Dto(Hoje.AddDays(4)); });
        await vm.LoadAsync();
        await vm.EditCommand.ExecuteAsync(vm.Ocorrencias.Single());

        var movida = vm.Ocorrencias.Single();
        Assert.Equal((Hoje.AddDays(4), EstadoOcorrencia.Adiado, 675m),
            (movida.DataPrevista, movida.Estado, movida.RecurringMovement!.Valor));
        Assert.Empty(_alerts);

        // A month ahead is the date already generated for the next monthly occurrence, so this
        // move must be refused with an alert while the occurrence keeps its date.
        vm = Agenda(ed => ed.ProximaOcorrenciaData = Dto(Hoje.AddMonths(1)));
        await vm.EditCommand.ExecuteAsync(movida);

        Assert.Contains($"Já existe uma ocorrência desta recorrência em {Hoje.AddMonths(1):dd/MM/yyyy}", Assert.Single(_alerts));
        Assert.Equal(Hoje.AddDays(4), vm.Ocorrencias.Single().DataPrevista);
        Assert.Equal(r.Id, vm.Ocorrencias.Single().RecurringMovementId);
    }

    [Fact]
    public async Task J32_Confirm_CreatesTheMovementsShownInMovimentos()
    {
        await SeedAsync();
        var sub = (await TestHost.Get<ISubcategoryRepository>().GetAllOptionsAsync()).First();
        var renda = await AddRecurringAsync("Renda", TipoMovimento.Saida, 650m, Hoje);
        renda.SubcategoryId = sub.Id;
        await TestHost.Get<IRecurringMovementRepository>().UpdateAsync(renda);
        await AddRecurringAsync("Salário", TipoMovimento.Entrada, 1500m, Hoje);
        // Covers the three kinds: an expense with a subcategory, an income, and a transfer.
        await AddRecurringAsync("Poupar", TipoMovimento.Transferencia, 200m, Hoje, destino: _poupanca.Id);
        var vm = Agenda();
        await vm.LoadAsync();

        // ToList copies the rows first because confirming changes vm.Ocorrencias while the loop
        // runs.
        foreach (var o in vm.Ocorrencias.ToList()) await vm.ConfirmCommand.ExecuteAsync(o);

        var movimentos = TestHost.Get<MovementsViewModel>();
        await movimentos.LoadAsync();
        var lista = movimentos.Movements.Select(m => (m.Descricao, m.AccountId, m.Tipo, m.Valor)).OrderBy(x => x).ToList();
        // A transfer becomes two movements: a Saida from the origin and an Entrada on the
        // destination for the same amount.
        Assert.Equal(new[]
        {
            ("Poupar", _ordem.Id, TipoMovimento.Saida, 200m), ("Poupar", _poupanca.Id, TipoMovimento.Entrada, 200m),
            ("Renda", _ordem.Id, TipoMovimento.Saida, 650m), ("Salário", _ordem.Id, TipoMovimento.Entrada, 1500m)
        }, lista);
        // The recurring movement's subcategory is carried into the movement's single split.
        Assert.Equal(sub.Id, movimentos.Movements.Single(m => m.Descricao == "Renda").Splits.Single().SubcategoryId);
        // After confirming, each recurring movement's next occurrence is a month later.
        Assert.All(vm.Ocorrencias, o => Assert.Equal(Hoje.AddMonths(1), o.DataPrevista));
    }

    [Fact]
    public async Task J33_Skip_AsksFirst_ThenSkipsToTheNextOccurrence()
    {
        await SeedAsync();
        await AddRecurringAsync("Ginásio", TipoMovimento.Saida, 30m, Hoje);
        // With the confirmation declined, Skip must leave the occurrence untouched.
        var vm = Agenda(confirma: false);
        await vm.LoadAsync();

        await vm.SkipCommand.ExecuteAsync(vm.Ocorrencias.Single());
        Assert.Equal(Hoje, vm.Ocorrencias.Single().DataPrevista);

        vm = Agenda(confirma: true);
        await vm.SkipCommand.ExecuteAsync(vm.Ocorrencias.Single());
        Assert.Equal(Hoje.AddMonths(1), vm.Ocorrencias.Single().DataPrevista);
        // The skipped occurrence stays stored as Saltado, and skipping creates no movement.
        Assert.Equal(EstadoOcorrencia.Saltado, (await OccurrencesAsync()).Single(o => o.DataPrevista == Hoje).Estado);
        Assert.Empty(await TestHost.Get<IMovementRepository>().GetAsync());
    }

    [Fact]
    public async Task J34_PayFromAgenda_SplitsCapitalAndInterest_AndAdvancesTheLoan()
    {
        await SeedAsync();
        var vm = Agenda();
        await vm.LoadAsync();

        await vm.RegisterCreditCommand.ExecuteAsync(vm.PrestacoesCredito.Single());

        var alerta = Assert.Single(_alerts);
        Assert.Contains($"total {432.31m:N2} €", alerta);
        Assert.Contains($"Capital: {404.81m:N2} €", alerta);
        Assert.Contains($"Juro: {25m:N2} €", alerta);
        var c = await CreditAsync();
        // Paying moves capital from debt: 10000 − 404.81 = 9595.19. The term drops from 24 to 23,
        // and the next due date moves one month from the seeded date.
        Assert.Equal((9595.19m, 23, Hoje.AddDays(2).AddMonths(1)),
            (c.CapitalEmDivida, c.Facility.PrazoMeses, c.ProximaPrestacao));
        var pago = Assert.Single(await TestHost.Get<IMovementRepository>().GetAsync(new MovementFilter(AccountId: _ordem.Id)));
        // The movement is an outflow from _ordem for the full total, including stamp duty and
        // commission.
        Assert.Equal((TipoMovimento.Saida, 432.31m), (pago.Tipo, pago.Valor));
    }

    [Fact]
    public async Task J34_J36_PayFromCreditos_ShowsThePaidRowAndSchedule()
    {
        await SeedAsync();
        var vm = await CreditsAsync();
        await vm.RegisterPaymentCommand.ExecuteAsync(null);
        Assert.Contains($"Capital: {404.81m:N2} €", Assert.Single(_alerts));

        vm.Selected = vm.Creditos.Single();
        // The paid row splits the 429.81 instalment into 404.81 capital and 25 interest, and shows
        // stamp duty and commission separately.
        var paga = Assert.Single(vm.PagasSelecionadas);
        Assert.Equal((429.81m, 404.81m, 25m, 1m, 1.5m, 9595.19m),
            (paga.Prestacao, paga.Capital, paga.Juro, paga.Selo, paga.Comissao, paga.SaldoApos));
        // After one payment the remaining schedule starts at instalment 2 and has 23 rows.
        Assert.Equal(2, vm.QuadroSelecionado[0].Numero);
        Assert.Equal(23, vm.QuadroSelecionado.Count);
        Assert.Equal(10000m, vm.TotaisSelecionados.Single(t => t.Rotulo == "Totais").Capital);
        Assert.Equal(404.81m, vm.TotaisSelecionados.Single(t => t.Rotulo == "Liquidado").Capital);
    }

    [Fact]
    public async Task J34_PayLoanWithoutDebt_IsRefusedByTheDialog()
    {
        // Zero debt: the dialog reports the credit as already settled and is not valid, so
        // PickPayment returns null.
        await SeedAsync(divida: 0m);
        var vm = await CreditsAsync();
        await vm.RegisterPaymentCommand.ExecuteAsync(null);

        // Nothing is recorded and no alert appears; only the dialog summary shows the refusal.
        Assert.Equal("Crédito já liquidado.", _resumo);
        Assert.Empty(_alerts);
        Assert.Empty(await TestHost.Get<IMovementRepository>().GetAsync());
        Assert.Equal(24, (await CreditAsync()).Facility.PrazoMeses);
    }

    [Fact]
    public async Task J35_PostponeInstalment_MovesTheDueDate()
    {
        await SeedAsync();
        var vm = Agenda();
        await vm.LoadAsync();

        await vm.PostponeCreditCommand.ExecuteAsync(vm.PrestacoesCredito.Single());

        // The seeded due date of today + 2 plus the 7 days from PickCreditDateAsync gives today +
        // 9, both on screen and in the stored facility.
        Assert.Equal(Hoje.AddDays(9), vm.PrestacoesCredito.Single().Data);
        Assert.Equal(Hoje.AddDays(9), (await CreditAsync()).Facility.DataProximaPrestacao);
    }

    [Fact]
    public async Task J36_Creditos_ShowsDebtInstalmentPayoffAndTotals()
    {
        // The first day of next month, so the payoff date is exactly 23 months after the first
        // instalment.
        var dia1 = new DateOnly(Hoje.Year, Hoje.Month, 1).AddMonths(1);
        await SeedAsync(proxima: dia1);
        var vm = await CreditsAsync();
        // With no selection, the screen shows totals across all credits.
        vm.Selected = null;
        Assert.True(vm.MostrarTotaisCreditos);
        Assert.Equal((10000m, 432.31m, 315.49m), (vm.CreditosTotais[0].Divida, vm.CreditosTotais[0].Prestacao, vm.CreditosTotais[0].TotalJuros));

        var c = vm.Creditos.Single();
        // The payoff date is the date of the 24th instalment, 23 months after the first.
        Assert.Equal((10000m, 432.31m, dia1, dia1.AddMonths(23), 315.49m),
            (c.CapitalEmDivida, c.Prestacao, c.ProximaPrestacao, c.DataQuitacao, c.TotalJuros));
        vm.Selected = c;
        Assert.False(vm.TemPagas);
        Assert.Equal(24, vm.QuadroSelecionado.Count);
    }

    [Fact]
    public async Task J37_RevertLastPayment_RestoresDebtTermAndDate()
    {
        await SeedAsync();
        var vm = await CreditsAsync();
        await vm.RegisterPaymentCommand.ExecuteAsync(null);
        vm.Selected = vm.Creditos.Single();

        // Reverting the only payment must restore the debt, the term and the due date, and remove
        // the payment movement.
        await vm.RevertLastCommand.ExecuteAsync(null);

        var c = await CreditAsync();
        Assert.Equal((10000m, 24, Hoje.AddDays(2)), (c.CapitalEmDivida, c.Facility.PrazoMeses, c.ProximaPrestacao));
        Assert.Empty(c.Pagas);
        Assert.Empty(await TestHost.Get<IMovementRepository>().GetAsync());
    }

    [Fact]
    public async Task J38_RemoveLoan_AsksFirst_AndKeepsItsAccount()
    {
        await SeedAsync();
        // First pass: the confirmation is declined, so the credit must remain.
        var vm = await CreditsAsync(confirma: false);
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Single(vm.Creditos);

        vm = await CreditsAsync(confirma: true);
        await vm.DeleteCommand.ExecuteAsync(null);

        Assert.Empty(vm.Creditos);
        // Deleting the credit keeps its account.
        Assert.Contains(await TestHost.Get<IAccountRepository>().GetAllAsync(), a => a.Id == _loan.AccountId);
    }

    [Fact]
    public async Task J39_Cards_ShowDebtAgainstLimitAndStatement()
    {
        TestHost.NewDatabase();
        var conta = await TestHost.Get<IAccountRepository>().AddAsync(new Account { Nome = "Visa", Tipo = TipoConta.CartaoCredito });
        // Closing day 1 of each month, with a limit of 1500.
        await TestHost.Get<ICreditCardRepository>().AddAsync(new CreditCard { AccountId = conta.Id, Limite = 1500m, TaxaAnual = 15m, DiaFecho = 1 });
        var fecho = new DateOnly(Hoje.Year, Hoje.Month, 1);
        var movs = TestHost.Get<IMovementRepository>();
        // One purchase the day before this month's closing date and one the day after, so only the
        // first belongs to the closed statement.
        foreach (var (data, valor) in new[] { (fecho.AddDays(-1), 300m), (fecho.AddDays(1), 150m) })
            await movs.AddAsync(new Movement { AccountId = conta.Id, Tipo = TipoMovimento.CompraCartao, Data = data, Valor = valor, Descricao = "Compra" },
                Array.Empty<MovementSplitInput>());

        var vm = TestHost.Get<CardsViewModel>();
        await vm.LoadAsync();

        var c = Assert.Single(vm.Cartoes);
        // Debt is 300 + 150 = 450 and available is 1500 − 450 = 1050; the statement balance counts
        // only the 300 charged before closing.
        Assert.Equal(("Visa", 450m, 1500m, 1050m, 300m, fecho, 15m),
            (c.ContaNome, c.Divida, c.Limite, c.Disponivel, c.SaldoExtrato, c.DataFecho, c.TaxaAnual));
        // Utilisation is 450 / 1500 = 30 %, compared to six decimal places.
        Assert.Equal(30d, c.Utilizacao, 6);
    }

    /// <summary>
    /// Runs on Avalonia's headless platform so the real AgendaView can be shown and its visual tree
    /// inspected.
    /// </summary>
    [AvaloniaFact]
    public async Task AgendaView_RowsBindTheRecurringMovementAndTheAgendaCommands()
    {
        await SeedAsync();
        await AddRecurringAsync("Renda", TipoMovimento.Saida, 650m, Hoje);
        var vm = Agenda();
        await vm.LoadAsync();
        var window = new Window { Content = new AgendaView { DataContext = vm } };
        window.Show();

        // "Habitação" comes from the seeded loan's instalment row, so both lists are rendered.
        var textos = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Renda", textos);
        Assert.Contains("Habitação", textos);
        var confirmar = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Confirmar"));
        Assert.Same(vm.ConfirmCommand, confirmar.Command);
        // Each row's button passes its own occurrence as the parameter, so the command acts on
        // that row.
        Assert.Same(vm.Ocorrencias.Single(), confirmar.CommandParameter);
        var registar = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Registar prestação..."));
        Assert.Same(vm.RegisterCreditCommand, registar.Command);
        window.Close();
    }

    // ----- Regras: geração de ocorrências, fim por data e por número, quadro de amortização -----

    [Theory]
    [InlineData(Periodicidade.Semanal, 7, 0)]
    [InlineData(Periodicidade.Quinzenal, 14, 0)]
    [InlineData(Periodicidade.Mensal, 0, 1)]
    [InlineData(Periodicidade.Trimestral, 0, 3)]
    [InlineData(Periodicidade.Anual, 0, 12)]
    public async Task Generation_FollowsThePeriodicity(Periodicidade p, int dias, int meses)
    {
        // Starts on the first of the month so month arithmetic is never clamped at month end.
        await SeedAsync();
        var inicio = new DateOnly(Hoje.Year, Hoje.Month, 1);
        await AddRecurringAsync("X", TipoMovimento.Saida, 1m, inicio, p);
        await TestHost.Get<IRecurringOccurrenceService>().GenerateUpcomingAsync(inicio.AddYears(3));

        var datas = (await OccurrencesAsync()).Select(o => o.DataPrevista).ToList();
        Assert.Equal(inicio, datas[0]);
        // Each step adds either days or months, depending on the row: for Trimestral, dias = 0 and
        // meses = 3, so the second date is three months after the start.
        Assert.Equal(inicio.AddDays(dias).AddMonths(meses), datas[1]);
        Assert.Equal(inicio.AddDays(2 * dias).AddMonths(2 * meses), datas[2]);
    }

    [Fact]
    public async Task Generation_EndsByDateAndByCount_AndCountEndsTheRecurring()
    {
        await SeedAsync();
        // With the end two months away, the occurrences are today, +1 and +2 months, which is 3.
        var porData = await AddRecurringAsync("Data", TipoMovimento.Saida, 1m, Hoje, fim: Hoje.AddMonths(2));
        var porNum = await AddRecurringAsync("Num", TipoMovimento.Saida, 1m, Hoje, num: 2);
        var service = TestHost.Get<IRecurringOccurrenceService>();
        await service.GenerateUpcomingAsync(Hoje.AddYears(1));

        var ocs = await OccurrencesAsync();
        Assert.Equal(3, ocs.Count(o => o.RecurringMovementId == porData.Id));
        Assert.Equal(2, ocs.Count(o => o.RecurringMovementId == porNum.Id));

        // Confirming both counted occurrences must end the recurring movement and remove it from
        // the agenda.
        foreach (var o in ocs.Where(o => o.RecurringMovementId == porNum.Id)) await service.ConfirmAsync(o.Id);
        var vm = Agenda();
        await vm.LoadAsync();
        Assert.DoesNotContain(vm.Ocorrencias, o => o.RecurringMovementId == porNum.Id);
        Assert.Equal(EstadoRecorrencia.Terminado, (await TestHost.Get<IRecurringMovementRepository>().GetByIdAsync(porNum.Id))!.Estado);
    }

    [Fact]
    public async Task Generation_KeepsTheCalendar_OnThe31st_AndAfterAPostpone()
    {
        await SeedAsync();
        // Starts on 31 January next year to test month-end clamping.
        var inicio = new DateOnly(Hoje.Year + 1, 1, 31);
        await AddRecurringAsync("Renda", TipoMovimento.Saida, 1m, inicio);
        var service = TestHost.Get<IRecurringOccurrenceService>();
        // Generates through 30 April: 31 January, the last day of February, 31 March and 30 April;
        // the last one is then postponed to 5 May.
        await service.GenerateUpcomingAsync(inicio.AddMonths(3));
        var ultima = (await OccurrencesAsync()).Last();
        Assert.Equal(PostponeResult.Sucesso, await service.PostponeAsync(ultima.Id, ultima.DataPrevista.AddDays(5)));
        await service.GenerateUpcomingAsync(inicio.AddMonths(5));

        var y = inicio.Year;
        // The postponed occurrence keeps 5 May, and later dates return to the calendar day: 31
        // May, then 30 June.
        Assert.Equal([inicio, new DateOnly(y, 2, DateTime.DaysInMonth(y, 2)), new DateOnly(y, 3, 31), new DateOnly(y, 5, 5),
            new DateOnly(y, 5, 31), new DateOnly(y, 6, 30)], (await OccurrencesAsync()).Select(o => o.DataPrevista));
    }

    [Fact]
    public void Amortization_FrenchRows_PayOffTheCapital()
    {
        var inicio = new DateOnly(2026, 1, 31);
        // Arguments in order: capital, annual rate, term, first date, number of the first
        // instalment, stamp duty and commission. The rows are numbered from 5.
        var (prestacao, rows) = AmortizationCalculator.Frances(10000m, 3m, 24, inicio, 5, 4m, 1.5m);

        Assert.Equal(429.81m, prestacao);
        Assert.Equal(24, rows.Count);
        Assert.Equal((5, inicio, 25m, 404.81m, 1m, 1.5m, 9595.19m, 432.31m),
            (rows[0].Numero, rows[0].Data, rows[0].Juro, rows[0].Capital, rows[0].Selo, rows[0].Comissao, rows[0].SaldoApos, rows[0].Total));
        // The second row is clamped to the last day of February.
        Assert.Equal(new DateOnly(2026, 2, 28), rows[1].Data);
        // The 24 rows run from 5 to 28, and the last one leaves no capital.
        Assert.Equal((28, 0m), (rows[^1].Numero, rows[^1].SaldoApos));
        Assert.Equal(10000m, rows.Sum(r => r.Capital));

        // At zero interest the instalment is capital divided by term: 1200 / 12 = 100.
        var (semJuro, linhas) = AmortizationCalculator.Frances(1200m, 0m, 12, inicio);
        Assert.Equal(100m, semJuro);
        Assert.All(linhas, l => Assert.Equal(0m, l.Juro));
    }
}
