/*
 * Drives the Movements screen and its editors through their view models over a fresh database per
 * test: entries, splits, transfers, card purchases, payments, cashback and attachments. Results
 * are read back through the screen's own list and its running balance. Dialogs are scripted by
 * replacing the view model's delegates, such as OpenEditorAsync or OpenSplitEditorAsync, with
 * lambdas that fill fields and return what the dialog would hand back, or null to cancel. Import,
 * export and the import template go through the import/export service against files under the test
 * root.
 */
using ClosedXML.Excel;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Tests;

/// <summary>Movimentos (J13–J28): o ecrã e os seus diálogos pelos view models, sobre o Core real.</summary>
public class MovementsTests
{
    /// <summary>
    /// Read once for the class; any movement added without an explicit date gets this date.
    /// </summary>
    private static readonly DateOnly Hoje = DateOnly.FromDateTime(DateTime.Today);
    private static IMovementRepository Movs => TestHost.Get<IMovementRepository>();

    /// <summary>Ficheiro novo com duas contas bancárias e um cartão configurado.</summary>
    private static async Task<(Account A, Account B, Account Cartao)> SeedAsync()
    {
        // Each call starts a new database, so these are the only accounts: Banco A at 1000, Banco
        // B at 200, and a card account at zero whose card has a limit of 2000.
        TestHost.NewDatabase();
        var contas = TestHost.Get<IAccountRepository>();
        var a = await contas.AddAsync(new Account { Nome = "Banco A", Tipo = TipoConta.Bancaria, SaldoInicial = 1000 });
        var b = await contas.AddAsync(new Account { Nome = "Banco B", Tipo = TipoConta.Bancaria, SaldoInicial = 200 });
        var c = await contas.AddAsync(new Account { Nome = "Visa", Tipo = TipoConta.CartaoCredito });
        await TestHost.Get<ICreditCardRepository>().AddAsync(new CreditCard { AccountId = c.Id, Limite = 2000 });
        return (a, b, c);
    }

    /// <summary>O ecrã Movimentos com os filtros postos antes da primeira carga (todos os meses por omissão).</summary>
    private static async Task<MovementsViewModel> EcraAsync(int? contaId = null, Action<MovementsViewModel>? filtros = null)
    {
        var vm = TestHost.Get<MovementsViewModel>();
        // All months are selected before the first load, so movements from earlier months stay
        // visible unless filtros overrides it.
        vm.SelectedMes = MesOption.Tudo;
        // Only set when an account id is given; with an account the rows carry a running balance,
        // and without one it stays null (J13).
        if (contaId is int id) vm.SelectedConta = new ContaOption(id, "");
        filtros?.Invoke(vm);
        // Loading comes after every filter is set, so the first query already applies them.
        await vm.LoadAsync();
        return vm;
    }

    /// <summary>
    /// Takes the first option with that name among those offered for the movement type, Saida by
    /// default; First throws if the name is absent.
    /// </summary>
    private static async Task<SubcategoryOption> SubAsync(string nome, TipoMovimento tipo = TipoMovimento.Saida) =>
        (await TestHost.Get<ISubcategoryRepository>().GetOptionsForMovementTypeAsync(tipo)).First(o => o.Name == nome);

    /// <summary>
    /// Without a date the movement is dated today; the splits go to the repository as given and may
    /// be empty.
    /// </summary>
    private static Task<Movement> AddAsync(Account conta, TipoMovimento tipo, decimal valor, string desc, DateOnly? data = null, params MovementSplitInput[] splits) =>
        Movs.AddAsync(new Movement { AccountId = conta.Id, Tipo = tipo, Valor = valor, Descricao = desc, Data = data ?? Hoje }, splits);

    /// <summary>
    /// Single fails unless exactly one card summary belongs to the account; each call reads a fresh
    /// summary, so the debt reflects the latest writes (J22 reads it three times).
    /// </summary>
    private static async Task<CardSummary> CardAsync(Account conta) =>
        (await TestHost.Get<ICreditCardService>().GetCardsAsync()).Single(c => c.Card.AccountId == conta.Id);

    /// <summary>O que a janela de divisão devolve: a soma das partes passa a ser o valor quando não coincide.</summary>
    private static SplitEditorResult Confirmar(SplitEditorViewModel s) => new(s.Snapshot(), s.SomaCoincide ? null : s.Soma);

    [Fact]
    public async Task J13_FiltersAndRunningBalance()
    {
        var (a, b, _) = await SeedAsync();
        var farmacia = await SubAsync("Farmácia");
        // Dated a month back, so it is the row that disappears when the month filter is set to
        // null further down.
        await AddAsync(a, TipoMovimento.Saida, 40, "Farmacia antiga", Hoje.AddMonths(-1), new MovementSplitInput(farmacia.Id, 40));
        await AddAsync(a, TipoMovimento.Entrada, 1500, "Ordenado");
        await AddAsync(a, TipoMovimento.Saida, 100, "Supermercado");
        await TestHost.Get<ITransferRepository>().CreateAsync(a.Id, b.Id, 300, Hoje, "Poupança");

        var vm = await EcraAsync(a.Id);
        // Rows come newest first with the balance after each one: 1000 - 40 = 960, + 1500 = 2460,
        // - 100 = 2360, - 300 transfer = 2060, so the transfer created last heads the list as an
        // outgoing leg.
        Assert.Equal(new decimal?[] { 2060, 2360, 2460, 960 }, vm.Movements.Select(m => m.SaldoAcumulado));
        Assert.Equal("↔ Saída", vm.Movements[0].TipoDisplay);

        // With no account filter there is no single balance to accumulate, so every running
        // balance is null.
        Assert.All((await EcraAsync()).Movements, m => Assert.Null(m.SaldoAcumulado));
        // A null month leaves three of account A's four rows, dropping only last month's.
        Assert.Equal(3, (await EcraAsync(a.Id, v => v.SelectedMes = null)).Movements.Count);
        Assert.Equal("Farmacia antiga", (await EcraAsync(null, v => v.SelectedSubcategoria = new SubcategoriaFilterOption(farmacia.Id, ""))).Movements.Single().Descricao);
        // The search matches part of the description, so "mercado" finds "Supermercado".
        Assert.Equal("Supermercado", (await EcraAsync(null, v => v.SearchText = "mercado")).Movements.Single().Descricao);
        // The Saida filter keeps the two expenses and the outgoing transfer leg, leaving out the
        // Entrada.
        Assert.Equal(3, (await EcraAsync(a.Id, v => v.SelectedTipo = TipoOption.Saida)).Movements.Count);
    }

    [Fact]
    public async Task TypeFilter_TakesCardPurchasesAsSaidaAndCashbackAsEntrada()
    {
        var (_, _, cartao) = await SeedAsync();
        // On a card account the type filter places a purchase under Saida and a refund under
        // Entrada.
        await AddAsync(cartao, TipoMovimento.CompraCartao, 80, "Worten");
        await AddAsync(cartao, TipoMovimento.Reembolso, 5, "Cashback");

        Assert.Equal("Worten", (await EcraAsync(cartao.Id, v => v.SelectedTipo = TipoOption.Saida)).Movements.Single().Descricao);
        Assert.Equal("Cashback", (await EcraAsync(cartao.Id, v => v.SelectedTipo = TipoOption.Entrada)).Movements.Single().Descricao);
    }

    [Fact]
    public async Task J14_NewEntradaAndSaida_DescriptionRequired()
    {
        TestHost.NewDatabase();
        // The new database has no account, so the command to create an entry cannot run.
        Assert.False((await EcraAsync()).NewCommand.CanExecute(TipoMovimento.Entrada));

        // SeedAsync creates the database again, replacing the empty one above.
        var (a, _, _) = await SeedAsync();
        var juros = await SubAsync("Juros", TipoMovimento.Entrada);
        var vm = await EcraAsync(a.Id);
        // One scripted editor serves both commands below and branches on the editor's type.
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            ed.Valor = ed.Tipo == TipoMovimento.Entrada ? 1500 : 20;
            // A value alone is not enough; with the description still empty the editor stays
            // invalid.
            Assert.False(ed.IsValid);
            ed.Descricao = ed.Tipo + " teste";
            ed.Notas = "nota";
            // Only the Entrada is given a subcategory before saving.
            if (ed.Tipo == TipoMovimento.Entrada) ed.PrimeiroSplit!.SelectedSubcategory = juros;
            // The editor was opened from a screen filtered to account A and reports its account as
            // locked.
            Assert.True(ed.IsValid && ed.AccountLocked);
            // ApplyToModel returns what the dialog hands back on OK; the screen saves it and
            // reloads the list.
            return ed.ApplyToModel();
        };
        await vm.NewCommand.ExecuteAsync(TipoMovimento.Entrada);
        await vm.NewCommand.ExecuteAsync(TipoMovimento.Saida);

        // Newest first: 1000 + 1500 = 2500 after the Entrada, then 2500 - 20 = 2480 after the
        // Saida.
        Assert.Equal(new decimal?[] { 2480, 2500 }, vm.Movements.Select(m => m.SaldoAcumulado));
        var entrada = vm.Movements.Single(m => m.Tipo == TipoMovimento.Entrada);
        // The notes and the chosen subcategory survive the save, the subcategory as the single
        // split.
        Assert.Equal(("nota", (int?)juros.Id), (entrada.Notas, entrada.Splits.Single().SubcategoryId));
    }

    [Fact]
    public async Task J15_SplitAcrossSubcategoriesAndTransfer_MismatchAdjustsValue()
    {
        var (a, b, _) = await SeedAsync();
        var (supermercado, farmacia) = (await SubAsync("Supermercado"), await SubAsync("Farmácia"));
        var vm = await EcraAsync(a.Id);
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            (ed.Valor, ed.Descricao) = (100, "Compras");
            // The first row already exists; each Add command appends a row, which the script fills
            // by index.
            ed.OpenSplitEditorAsync = s =>
            {
                (s.Rows[0].SelectedSubcategory, s.Rows[0].Valor) = (supermercado, 60);
                s.AddCategoriaCommand.Execute(null);
                (s.Rows[1].SelectedSubcategory, s.Rows[1].Valor) = (farmacia, 30);
                // The third row sends 5 to Banco B as a transfer instead of a subcategory.
                s.AddTransferenciaCommand.Execute(null);
                (s.Rows[2].SelectedTransferAccount, s.Rows[2].Valor) = (b, 5);
                Assert.False(s.SomaCoincide);
                // Diferenca is the sum of the parts minus the value: 60 + 30 + 5 - 100 = -5.
                Assert.Equal(-5m, s.Diferenca);
                // Confirmar hands the sum back only on a mismatch, so the result carries 95 as the
                // new value; when the parts match, that field is null and the value stays.
                return Task.FromResult<SplitEditorResult?>(Confirmar(s));
            };
            await ed.DividirCommand.ExecuteAsync(null);
            // After confirming, the value is 95 and the movement counts as divided.
            Assert.True(ed.IsValid && ed.IsDividido);
            var avisos = new List<string?>();
            ed.PropertyChanged += (_, e) => avisos.Add(e.PropertyName);
            // Moving the value away from the 95 the parts add up to flags the mismatch and raises
            // a change notification for it; setting 95 again clears it.
            ed.Valor = 90;
            Assert.True(ed.SplitsDesalinhados && avisos.Contains(nameof(ed.SplitsDesalinhados)));
            ed.Valor = 95;
            Assert.False(ed.SplitsDesalinhados);
            return ed.ApplyToModel();
        };
        await vm.NewCommand.ExecuteAsync(TipoMovimento.Saida);

        var compra = vm.Movements.Single();
        // Saved with the adjusted 95 and all three parts.
        Assert.Equal(95, compra.Valor);
        Assert.Equal(3, compra.Splits.Count);
        var contrapartida = (await EcraAsync(b.Id)).Movements.Single();
        // The transfer part becomes an Entrada of 5 on Banco B, taking its balance from 200 to
        // 205.
        Assert.Equal((TipoMovimento.Entrada, 5m, 205m), (contrapartida.Tipo, contrapartida.Valor, contrapartida.SaldoAcumulado!.Value));
    }

    [Fact]
    public async Task SplitCounterparts_FollowTheDestinationAndAreReplacedOnEdit()
    {
        var (a, b, cartao) = await SeedAsync();
        // Two transfer parts with no subcategory: 60 to Banco B and 40 to the card account.
        var m = await AddAsync(a, TipoMovimento.Saida, 100, "Divisão", null,
            new MovementSplitInput(null, 60, b.Id), new MovementSplitInput(null, 40, cartao.Id));
        // Each destination gets its own counterpart: an Entrada on the bank account but a Saida on
        // the card account.
        Assert.Equal(TipoMovimento.Entrada, (await EcraAsync(b.Id)).Movements.Single().Tipo);
        Assert.Equal(TipoMovimento.Saida, (await EcraAsync(cartao.Id)).Movements.Single().Tipo);

        // Updating with a new split list replaces the old counterparts: B now holds a single 100
        // and the card account none.
        await Movs.UpdateAsync((await Movs.GetByIdAsync(m.Id))!, [new MovementSplitInput(null, 100, b.Id)]);
        Assert.Equal(100, (await EcraAsync(b.Id)).Movements.Single().Valor);
        Assert.Empty((await EcraAsync(cartao.Id)).Movements);
    }

    [Fact]
    public async Task J16_AttachOpenRemove()
    {
        var (a, _, _) = await SeedAsync();
        // A small file under the test root is what the scripted file picker returns.
        var origem = Path.Combine(TestHost.Root, "recibo.txt");
        await File.WriteAllTextAsync(origem, "recibo");
        var anexos = TestHost.Get<IAttachmentService>();
        string? guardado = null;
        var vm = await EcraAsync(a.Id);
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            (ed.Valor, ed.Descricao) = (10, "Com recibo");
            ed.PickAttachmentAsync = () => Task.FromResult<string?>(origem);
            await ed.AttachCommand.ExecuteAsync(null);
            // The stored file name is kept apart from the label, which shows the original file
            // name.
            guardado = ed.AnexoFileName;
            Assert.Equal("recibo.txt", ed.AnexoLabel);
            return ed.ApplyToModel();
        };
        await vm.NewCommand.ExecuteAsync(TipoMovimento.Saida);
        // After saving, the attachment service finds the stored copy.
        Assert.True(anexos.Exists(guardado!));

        // Trocar ou remover o anexo e depois cancelar deixa o ficheiro do movimento gravado.
        vm.Selected = vm.Movements.Single();
        // Attaching again and then removing, but cancelling by returning null, must leave the
        // stored file and the movement's attachment path as they were.
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            await ed.AttachCommand.ExecuteAsync(null);
            ed.RemoveAttachmentCommand.Execute(null);
            return null;
        };
        await vm.EditCommand.ExecuteAsync(null);
        Assert.True(anexos.Exists(guardado!));
        Assert.Equal(guardado, vm.Movements.Single().AnexoPath);

        vm.Selected = vm.Movements.Single();
        // Removing the attachment and saving deletes the stored file and clears the path.
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            Assert.True(ed.OpenAttachmentCommand.CanExecute(null));
            ed.RemoveAttachmentCommand.Execute(null);
            return ed.ApplyToModel();
        };
        await vm.EditCommand.ExecuteAsync(null);
        Assert.False(anexos.Exists(guardado!));
        Assert.Null(vm.Movements.Single().AnexoPath);
    }

    [Fact]
    public async Task J17_J18_EditAndDelete()
    {
        var (a, b, _) = await SeedAsync();
        var farmacia = await SubAsync("Farmácia");
        // A Saida of 50 split into 30 Farmácia and 20 sent to Banco B, so B holds a counterpart
        // next to the transfer leg created below.
        await AddAsync(a, TipoMovimento.Saida, 50, "Farmácia", null, new MovementSplitInput(farmacia.Id, 30), new MovementSplitInput(null, 20, b.Id));
        await TestHost.Get<ITransferRepository>().CreateAsync(a.Id, b.Id, 300, Hoje, "Poupança");
        var vm = await EcraAsync(a.Id);
        // Delete asks for confirmation through this delegate; answering true lets every delete go
        // ahead.
        vm.ConfirmAsync = _ => Task.FromResult(true);

        // Account A holds this movement and one transfer leg; the filter picks the movement.
        vm.Selected = vm.Movements.Single(m => !m.IsTransferLeg);
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            // The editor reloads both saved parts.
            Assert.Equal(2, ed.Splits.Count);
            ed.Descricao = "Farmácia Central";
            return ed.ApplyToModel();
        };
        await vm.EditCommand.ExecuteAsync(null);
        // The search across all accounts finds the renamed movement and its counterpart on B, so
        // the counterpart's description follows the edit.
        Assert.Equal(["Farmácia Central", "Farmácia Central"], (await EcraAsync(null, v => v.SearchText = "Central")).Movements.Select(m => m.Descricao));

        var vmB = await EcraAsync(b.Id);
        vmB.ConfirmAsync = vm.ConfirmAsync;
        vmB.Selected = vmB.Movements.Single(m => m.IsTransferLeg);
        // Deleting the transfer leg on B removes that transfer; deleting the remaining counterpart
        // then also removes its movement on A, leaving no movements on any account.
        await vmB.DeleteCommand.ExecuteAsync(null);
        vmB.Selected = vmB.Movements.Single();
        await vmB.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(vmB.Movements);
        Assert.Empty((await EcraAsync()).Movements);

        await AddAsync(a, TipoMovimento.Saida, 10, "Livraria");
        vm = await EcraAsync(a.Id);
        vm.Selected = vm.Movements.Single();
        vm.OpenEditorAsync = async ed =>
        {
            await ed.LoadAsync();
            (ed.SelectedAccount, ed.Valor) = (ed.Accounts.Single(c => c.Id == b.Id), 15);
            return ed.ApplyToModel();
        };
        await vm.EditCommand.ExecuteAsync(null);
        Assert.Empty(vm.Movements);
        // Moving the movement to Banco B while raising it to 15 empties A's list and leaves B at
        // 200 - 15 = 185.
        Assert.Equal(185, (await EcraAsync(b.Id)).Movements.Single().SaldoAcumulado);
    }

    [Fact]
    public async Task J19_TransferNewSwapEdit_SameAccountRefused()
    {
        var (a, _, cartao) = await SeedAsync();
        var contas = await TestHost.Get<IAccountRepository>().GetAllAsync();
        // Built with account A as the locked origin and the card account as destination.
        var t = new TransferEditorViewModel(contas, a.Id) { ContaDestino = contas.Single(c => c.Id == cartao.Id), Valor = 50 };
        // Inverting swaps the accounts and the lock moves with A to the destination; the second
        // inversion below restores A to card.
        t.InverterCommand.Execute(null);
        Assert.Equal((cartao.Id, a.Id, true), (t.ContaOrigem!.Id, t.ContaDestino!.Id, t.DestinoLocked));
        t.InverterCommand.Execute(null);
        var r = t.BuildRequest();
        await TestHost.Get<ITransferRepository>().CreateAsync(r.ContaOrigemId, r.ContaDestinoId, r.Valor, r.Data, r.Descricao, r.Notas);

        var vm = await EcraAsync(cartao.Id);
        // The card account starts at zero and shows -50 after the incoming transfer.
        Assert.Equal(-50, vm.Movements.Single().SaldoAcumulado);
        vm.Selected = vm.Movements.Single();
        vm.OpenTransferEditorAsync = ed =>
        {
            // Using the same account as origin and destination makes the editor invalid.
            ed.ContaDestino = ed.ContaOrigem;
            Assert.False(ed.IsValid);
            (ed.ContaDestino, ed.Valor) = (contas.Single(c => c.Id == cartao.Id), 70);
            // With the card as destination, 70 as the value and one inversion, the transfer now
            // runs from the card account to A.
            ed.InverterCommand.Execute(null);
            return Task.FromResult<TransferRequest?>(ed.BuildRequest());
        };
        // Editing replaces the old transfer, so each account still holds a single leg.
        await vm.EditCommand.ExecuteAsync(null);

        var perna = vm.Movements.Single();
        // The card side is now an Entrada of 70 with a description rebuilt from both account
        // names, and A stands at 1000 + 70 = 1070.
        Assert.Equal(("Transferência de Visa para Banco A", TipoMovimento.Entrada, 70m), (perna.Descricao, perna.Tipo, perna.SaldoAcumulado!.Value));
        Assert.Equal(1070, (await EcraAsync(a.Id)).Movements.Single().SaldoAcumulado);
    }

    [Fact]
    public async Task J20_J21_CardPurchaseWithSplits_ThenEdit()
    {
        var (a, _, cartao) = await SeedAsync();
        var card = await CardAsync(cartao);
        var opcoes = await TestHost.Get<ISubcategoryRepository>().GetOptionsForMovementTypeAsync(TipoMovimento.Saida);
        var (internet, restaurantes) = (await SubAsync("Internet/TV"), await SubAsync("Restaurantes"));

        var compra = new RegisterPurchaseViewModel(card, opcoes, [a], []) { Descricao = "Worten", Valor = 80 };
        compra.OpenSplitEditorAsync = s =>
        {
            (s.Rows[0].SelectedSubcategory, s.Rows[0].Valor) = (internet, 50);
            s.AddCategoriaCommand.Execute(null);
            // The added row gets a subcategory but no value; it ends up with the remaining 80 - 50
            // = 30, as the edit below shows, so the parts match and the value stays 80.
            s.Rows[1].SelectedSubcategory = restaurantes;
            return Task.FromResult<SplitEditorResult?>(Confirmar(s));
        };
        await compra.DividirCommand.ExecuteAsync(null);
        Assert.True(compra.IsValid);
        var input = compra.ToInput();
        // The purchase is saved straight through the repository as a CompraCartao on the card
        // account.
        await Movs.AddAsync(new Movement { AccountId = cartao.Id, Tipo = TipoMovimento.CompraCartao, Data = input.Data, Valor = input.Valor, Descricao = input.Descricao }, input.Splits);

        var vm = await EcraAsync(cartao.Id);
        // With a card account selected, Edit on a purchase goes through the purchase editor
        // delegate.
        Assert.True(vm.IsCartaoSelecionado);
        vm.Selected = vm.Movements.Single();
        vm.OpenPurchaseEditorAsync = m =>
        {
            // The editor is rebuilt from the movement and its splits converted back to inputs.
            var ed = new RegisterPurchaseViewModel(card, opcoes, [a], [], m, m.Splits.Select(s => new MovementSplitInput(s.SubcategoryId, s.Valor)).ToList());
            Assert.Equal((2, 30m), (ed.Splits.Count, ed.Splits[1].Valor));
            ed.Descricao = "Worten Online";
            return Task.FromResult<PurchaseInput?>(ed.ToInput());
        };
        await vm.EditCommand.ExecuteAsync(null);

        var editada = vm.Movements.Single();
        // On the card account the running balance tracks the debt, so the one purchase shows 80.
        Assert.Equal(("Worten Online", TipoMovimento.CompraCartao, 2, 80m), (editada.Descricao, editada.Tipo, editada.Splits.Count, editada.SaldoAcumulado!.Value));
    }

    [Fact]
    public async Task J22_CardPaymentScheduled_StandsInAgendaUntilConfirmed()
    {
        var (a, _, cartao) = await SeedAsync();
        await AddAsync(cartao, TipoMovimento.CompraCartao, 80, "Worten");
        // The payment value starts at the card's debt of 80.
        var pagamento = new CardPaymentViewModel(await CardAsync(cartao), [a], []) { Data = DateTime.Today.AddDays(2) };
        Assert.Equal(80, pagamento.Valor);
        pagamento.Valor = 50;
        var p = pagamento.ToChoice();
        // Scheduling does not pay yet: the debt stays 80 until the agenda occurrence is confirmed.
        await TestHost.Get<ICreditCardPaymentService>().SchedulePaymentAsync((await CardAsync(cartao)).Card.Id, p.BankAccountId, p.Valor, p.Data, p.Descricao);
        Assert.Equal(80, (await CardAsync(cartao)).Divida);

        var agenda = TestHost.Get<AgendaViewModel>();
        await agenda.LoadAsync();
        var oc = agenda.Ocorrencias.Single();
        Assert.Equal(("Pagamento — Visa", Hoje.AddDays(2)), (oc.RecurringMovement!.Descricao, oc.DataPrevista));
        // Confirming the occurrence due in two days posts the 50 payment, leaving 80 - 50 = 30.
        await agenda.ConfirmCommand.ExecuteAsync(oc);
        Assert.Equal(30, (await CardAsync(cartao)).Divida);
    }

    [Fact]
    public async Task J23_J24_CashbackRegisteredScheduledAndEdited()
    {
        var (_, _, cartao) = await SeedAsync();
        await AddAsync(cartao, TipoMovimento.CompraCartao, 80, "Worten");
        var card = await CardAsync(cartao);
        var opcoes = await TestHost.Get<ISubcategoryRepository>().GetOptionsForMovementTypeAsync(TipoMovimento.Reembolso);
        var servico = TestHost.Get<ICreditCardCashbackService>();

        var registo = new CardCashbackViewModel(card, opcoes, []) { Valor = 5, Subcategoria = opcoes[0] };
        // Without Agendar the choice is posted now through RegisterAsync.
        var c = registo.ToChoice();
        Assert.False(c.Agendar);
        await servico.RegisterAsync(card.Card.Id, c.Valor, c.Data, c.Descricao, c.SubcategoryId);
        // With Agendar the 7 becomes a dated agenda occurrence instead of a movement.
        var agendado = new CardCashbackViewModel(card, opcoes, []) { Valor = 7, Agendar = true, Data = DateTime.Today.AddDays(3) }.ToChoice();
        await servico.ScheduleAsync(card.Card.Id, agendado.Valor, agendado.Data, agendado.Descricao, agendado.SubcategoryId);
        var agenda = TestHost.Get<AgendaViewModel>();
        await agenda.LoadAsync();
        Assert.Equal(7, agenda.Ocorrencias.Single().RecurringMovement!.Valor);

        var vm = await EcraAsync(cartao.Id);
        vm.Selected = vm.Movements.Single(m => m.Tipo == TipoMovimento.Reembolso);
        // The 5 cashback brings the card's debt from 80 to 75.
        Assert.Equal(75, vm.Selected.SaldoAcumulado);
        vm.OpenCashbackEditorAsync = m =>
        {
            // This constructor takes the card name and the stored values, and preselects the
            // subcategory from the movement's single split.
            var ed = new CardCashbackViewModel("Visa", opcoes, [], m.Valor, m.Data, m.Descricao, m.Splits.Single().SubcategoryId) { Valor = 6 };
            Assert.Equal(opcoes[0], ed.Subcategoria);
            return Task.FromResult<CardCashbackChoice?>(ed.ToChoice());
        };
        await vm.EditCommand.ExecuteAsync(null);
        // Raising the cashback to 6 leaves 80 - 6 = 74.
        Assert.Equal(74, vm.Movements.Single(m => m.Tipo == TipoMovimento.Reembolso).SaldoAcumulado);
    }

    [Fact]
    public async Task J25_ImportCsvAndXlsx_ReportsTheBadRow()
    {
        var (a, b, _) = await SeedAsync();
        var svc = TestHost.Get<IImportExportService>();
        var csv = Path.Combine(TestHost.Root, Guid.NewGuid() + ".csv");
        // Semicolon-separated, with a comma decimal (25,40) and categories as "Category >
        // Subcategory"; the second data row names an account that does not exist.
        await File.WriteAllTextAsync(csv, $"Data;Conta;Tipo;Valor;Descricao;Categorizacao;Notas\n{Hoje:yyyy-MM-dd};Banco B;Saida;25,40;Restaurante;Alimentação > Restaurantes;nota\n{Hoje:yyyy-MM-dd};Banco Z;Saida;10;Errada;;\n");
        Assert.Equal(new ImportPreview(2, true), await svc.PreviewImportAsync(csv));
        // With no target account, each row's account comes from its Conta column.
        var r = await svc.ImportMovementsAsync(csv, null);
        Assert.Equal((1, 1, "Linha 3: conta \"Banco Z\" não existe."), (r.Imported, r.Skipped, r.Errors.Single()));
        Assert.Equal("Alimentação", (await EcraAsync(b.Id)).Movements.Single().Splits.Single().Subcategory!.Category.Nome);

        var xlsx = Path.Combine(TestHost.Root, Guid.NewGuid() + ".xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Movimentos");
            // The header marks required columns with an asterisk and has no Conta column, so this
            // import needs account A as its target.
            ws.Cell(1, 1).InsertData(new[] { new object[] { "Data*", "Tipo*", "Valor*", "Descricao*" },
                [DateTime.Today, "Entrada", 200, "Venda"], [DateTime.Today, "Transferencia", 9, "Errada"] });
            wb.SaveAs(xlsx);
        }
        r = await svc.ImportMovementsAsync(xlsx, a.Id);
        // Only Entrada and Saida are accepted as types; the Entrada of 200 lands on A, giving 1000
        // + 200 = 1200.
        Assert.Equal((1, 1, "Linha 3: tipo inválido \"Transferencia\" (esperado Entrada ou Saida)."), (r.Imported, r.Skipped, r.Errors.Single()));
        Assert.Equal(1200, (await EcraAsync(a.Id)).Movements.Single().SaldoAcumulado);
    }

    [Fact]
    public async Task ImportRowChecks()
    {
        var (a, _, _) = await SeedAsync();
        var svc = TestHost.Get<IImportExportService>();
        var csv = Path.Combine(TestHost.Root, Guid.NewGuid() + ".csv");
        await File.WriteAllTextAsync(csv, "");
        // An empty file yields a single error.
        Assert.Equal("Ficheiro vazio.", (await svc.ImportMovementsAsync(csv, a.Id)).Errors.Single());
        // Data rows in order: a dd/MM/yyyy date, a zero value, a blank description, only two
        // fields, and a valid row whose fifth field names an unknown category.
        await File.WriteAllTextAsync(csv, "Data;Tipo;Valor;Descricao\n11/07/2026;Saida;1;X\n2026-07-11;Saida;0;X\n2026-07-11;Saida;1; \n2026-07-11;Saida\n2026-07-11;Entrada;1,5;Ok;Casa > Nada\n");
        // Without a target account or a Conta column the whole file is refused with one error.
        Assert.StartsWith("O ficheiro não tem coluna \"Conta\"", (await svc.ImportMovementsAsync(csv, null)).Errors.Single());

        var r = await svc.ImportMovementsAsync(csv, a.Id);
        // Four rows are skipped, but an unknown category only costs the category: that row is
        // imported and its warning still joins the errors, giving five messages.
        Assert.Equal((1, 4), (r.Imported, r.Skipped));
        Assert.Equal(["Linha 2: data inválida \"11/07/2026\".", "Linha 3: valor inválido \"0\".", "Linha 4: descrição vazia.",
            "Linha 5: poucos campos.", "Linha 6: categoria \"Casa > Nada\" não encontrada — movimento importado sem categoria."], r.Errors);
    }

    [Fact]
    public async Task J26_TemplateHasTheThreeSheets_AndImportsBack()
    {
        var (a, _, _) = await SeedAsync();
        var svc = TestHost.Get<IImportExportService>();
        var path = Path.Combine(TestHost.Root, Guid.NewGuid() + ".xlsx");
        await svc.WriteImportTemplateAsync(path, "Banco A");
        using (var wb = new XLWorkbook(path))
        {
            Assert.Equal(["Movimentos", "Categorias", "Instruções"], wb.Worksheets.Select(w => w.Name));
            Assert.Equal("Data*", wb.Worksheet("Movimentos").Cell(1, 1).GetString());
            // The Categorias sheet lists full "Category > Subcategory" paths in its third column,
            // the form the import reads.
            Assert.Contains(wb.Worksheet("Categorias").Column(3).CellsUsed(), c => c.GetString() == "Alimentação > Supermercado");
            // A row is written under the header of the template itself and saved, then imported.
            wb.Worksheet("Movimentos").Cell(2, 1).InsertData(new[] { new object[] { DateTime.Today, "Saida", 12.5, "Padaria", "Alimentação > Cafés" } });
            wb.Save();
        }
        Assert.Equal(1, (await svc.ImportMovementsAsync(path, a.Id)).Imported);
        // 1000 - 12.5 = 987.5.
        Assert.Equal(987.5m, (await EcraAsync(a.Id)).Movements.Single().SaldoAcumulado);
    }

    [Fact]
    public async Task J27_J28_ExportFilteredListToCsvAndPdf()
    {
        var (a, b, _) = await SeedAsync();
        await AddAsync(a, TipoMovimento.Saida, 100, "Supermercado", null, new MovementSplitInput((await SubAsync("Supermercado")).Id, 100));
        await AddAsync(a, TipoMovimento.Entrada, 1500, "Ordenado");
        await AddAsync(b, TipoMovimento.Saida, 7, "Outra conta");
        // Filtered to A and Saida, only the 100 Supermercado row remains.
        var vm = await EcraAsync(a.Id, v => v.SelectedTipo = TipoOption.Saida);

        var csv = Path.Combine(TestHost.Root, Guid.NewGuid() + ".csv");
        Assert.Equal(1, (await TestHost.Get<IImportExportService>().ExportMovementsAsync(csv, vm.Movements.ToList())).Exported);
        // Fields are date, account, type with its accent, value, balance, description,
        // categorisation and notes, with comma decimals; the balance is 1000 - 100 = 900.
        Assert.Equal($"{Hoje:yyyy-MM-dd};Banco A;Saída;100,00;900,00;Supermercado;Alimentação > Supermercado;", (await File.ReadAllLinesAsync(csv))[1]);

        // O ficheiro exportado volta a entrar pela importação (J25), com a coluna Saldo saltada.
        var r = await TestHost.Get<IImportExportService>().ImportMovementsAsync(csv, null);
        // Re-importing without a target account works because the export carries the account name,
        // and the accented "Saída" is accepted.
        Assert.Equal((1, 0, 0), (r.Imported, r.Skipped, r.Errors.Count));
        // The copy is told apart from the original by id.
        var copia = (await EcraAsync(a.Id, v => v.SelectedTipo = TipoOption.Saida)).Movements.Single(m => m.Id != vm.Movements[0].Id);
        Assert.Equal(("Supermercado", 100m, "Supermercado"), (copia.Descricao, copia.Valor, copia.Splits.Single().Subcategory!.Nome));

        var pdf = Path.Combine(TestHost.Root, Guid.NewGuid() + ".pdf");
        // The PDF receives the same filtered rows, and the single row fits on one page.
        ReportExporter.ExportPdf(new ReportTable
        {
            Title = "Movimentos",
            Columns = ["Data", "Descrição", "Valor"],
            Rows = vm.Movements.Select(m => (IReadOnlyList<string>)[m.Data.ToString("dd/MM/yyyy"), m.Descricao, m.Valor.ToString("N2")]).ToList(),
        }, pdf);
        Assert.Equal(1, PdfSharpCore.Pdf.IO.PdfReader.Open(pdf, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import).PageCount);
    }
}
