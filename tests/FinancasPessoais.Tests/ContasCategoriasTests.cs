using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.ViewModels;
using FinancasPessoais.Desktop.Views;

namespace FinancasPessoais.Tests;

/// <summary>
/// J03–J12: Contas e Categorias pelos view models e o Core reais. Os editores são preenchidos como o
/// utilizador faria; a janela só fecha com "Gravar" quando o editor é válido.
/// </summary>
public class ContasCategoriasTests
{
    static IAccountRepository Contas => TestHost.Get<IAccountRepository>();
    static ICreditFacilityRepository Creditos => TestHost.Get<ICreditFacilityRepository>();
    static ICreditCardRepository Cartoes => TestHost.Get<ICreditCardRepository>();
    static ICategoryRepository Categorias => TestHost.Get<ICategoryRepository>();
    static ISubcategoryRepository Subcategorias => TestHost.Get<ISubcategoryRepository>();

    static AccountsViewModel ContasVm(Action<AccountEditorViewModel> preencher, List<string>? perguntas = null, bool confirma = true)
    {
        var vm = TestHost.Get<AccountsViewModel>();
        vm.OpenEditorAsync = ed => { preencher(ed); return Task.FromResult(ed.IsValid); };
        vm.ConfirmAsync = msg => { perguntas?.Add(msg); return Task.FromResult(confirma); };
        return vm;
    }

    static async Task<Account> CriarConta(string nome, TipoConta tipo, Action<AccountEditorViewModel>? extra = null)
    {
        var vm = ContasVm(ed => { ed.Nome = nome; ed.Tipo = tipo; extra?.Invoke(ed); });
        await vm.NewCommand.ExecuteAsync(null);
        return vm.Accounts.Single(a => a.Nome == nome);
    }

    static async Task Editar(Account conta, Action<AccountEditorViewModel> preencher)
    {
        var vm = ContasVm(preencher);
        await vm.LoadAsync();
        vm.Selected = vm.Accounts.Single(a => a.Id == conta.Id);
        await vm.EditCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task J03_NovaConta_NomeEmBrancoNaoGravaEMoedaEmBrancoFicaEur()
    {
        TestHost.NewDatabase();
        var vm = ContasVm(ed => { ed.Nome = "  "; });
        await vm.NewCommand.ExecuteAsync(null);
        Assert.Empty(vm.Accounts);

        var conta = await CriarConta("Conta à ordem", TipoConta.Bancaria, ed => { ed.Moeda = " "; ed.SaldoInicial = 1500m; });
        Assert.Equal("EUR", conta.Moeda);
        Assert.Equal(1500m, conta.SaldoInicial);
        Assert.Null(await Creditos.GetByAccountIdAsync(conta.Id));
        Assert.Null(await Cartoes.GetByAccountIdAsync(conta.Id));
    }

    [Fact]
    public async Task J03_NovaContaCreditoECartao_GravaTermosComPrevisao()
    {
        TestHost.NewDatabase();
        string? preview = null, cardPreview = null;
        var credito = await CriarConta("Habitação", TipoConta.Credito, ed =>
        {
            ed.SaldoInicial = 10000m; ed.TaxaAnual = 3.5m; ed.PrazoMeses = 120;
            preview = ed.Preview;
        });
        var cartao = await CriarConta("Visa", TipoConta.CartaoCredito, ed =>
        {
            ed.SaldoInicial = 250m; ed.Limite = 1000m; ed.DiaFecho = 15;
            cardPreview = ed.CardPreview;
        });

        Assert.StartsWith("Prestação: 100,06 €", preview);
        Assert.StartsWith("Disponível: 750,00 €", cardPreview);
        var f = await Creditos.GetByAccountIdAsync(credito.Id);
        Assert.Equal((3.5m, 120), (f!.TaxaAnual, f.PrazoMeses));
        var c = await Cartoes.GetByAccountIdAsync(cartao.Id);
        Assert.Equal((1000m, 15), (c!.Limite, c.DiaFecho));
    }

    [Fact]
    public async Task J04_EditarConta_TipoTrocaAtualizaOuRemoveCreditoECartao()
    {
        TestHost.NewDatabase();
        var conta = await CriarConta("Crédito", TipoConta.Credito, ed => { ed.SaldoInicial = 5000m; ed.TaxaAnual = 5m; });

        await Editar(conta, ed => ed.TaxaAnual = 6m);
        Assert.Equal(6m, Assert.Single(await Creditos.GetAllAsync()).TaxaAnual);

        await Editar(conta, ed => { ed.Tipo = TipoConta.CartaoCredito; ed.Limite = 800m; });
        Assert.Empty(await Creditos.GetAllAsync());
        Assert.Equal(800m, Assert.Single(await Cartoes.GetAllAsync()).Limite);

        await Editar(conta, ed => { ed.Nome = "Corrente"; ed.Tipo = TipoConta.Bancaria; });
        Assert.Empty(await Cartoes.GetAllAsync());
        Assert.Empty(await Creditos.GetAllAsync());
        var editada = await Contas.GetByIdAsync(conta.Id);
        Assert.Equal((TipoConta.Bancaria, "Corrente"), (editada!.Tipo, editada.Nome));
    }

    [Fact]
    public async Task J05_EliminarConta_SoDepoisDeConfirmar()
    {
        TestHost.NewDatabase();
        var conta = await CriarConta("Crédito", TipoConta.Credito, ed => ed.SaldoInicial = 1000m);
        var perguntas = new List<string>();

        var vm = ContasVm(_ => { }, perguntas, confirma: false);
        await vm.LoadAsync();
        vm.Selected = vm.Accounts.Single();
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Single(vm.Accounts);

        vm.ConfirmAsync = msg => { perguntas.Add(msg); return Task.FromResult(true); };
        vm.Selected = vm.Accounts.Single();
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.Accounts);
        Assert.Empty(await Creditos.GetAllAsync());
        Assert.All(perguntas, p => Assert.Equal("Eliminar a conta \"Crédito\"?", p));
    }

    // ─── Categorias ───

    static CategoriesViewModel CategoriasVm(Action<CategoryEditorViewModel>? cat = null,
        Action<SubcategoryEditorViewModel>? sub = null, List<string>? perguntas = null, bool confirma = true)
    {
        var vm = TestHost.Get<CategoriesViewModel>();
        vm.OpenCategoryEditorAsync = existing =>
        {
            var ed = new CategoryEditorViewModel(existing);
            cat?.Invoke(ed);
            return Task.FromResult(ed.IsValid ? ed.ApplyToModel() : null);
        };
        vm.OpenSubcategoryEditorAsync = (categoryId, existing) =>
        {
            var ed = new SubcategoryEditorViewModel(categoryId, existing);
            sub?.Invoke(ed);
            return Task.FromResult(ed.IsValid ? ed.ApplyToModel() : null);
        };
        vm.ConfirmAsync = msg => { perguntas?.Add(msg); return Task.FromResult(confirma); };
        return vm;
    }

    static async Task Selecionar(CategoriesViewModel vm, string nome)
    {
        await vm.LoadAsync();
        vm.SelectedCategory = vm.Categories.Single(c => c.Nome == nome);
        // as subcategorias carregam ao mudar a seleção (todas as usadas aqui têm subcategorias)
        for (var i = 0; i < 100 && vm.Subcategories.Count == 0; i++) await Task.Delay(20);
    }

    static async Task<List<string>> OpcoesDespesa() =>
        (await Subcategorias.GetOptionsForMovementTypeAsync(TipoMovimento.Saida)).Select(o => o.Display).ToList();

    /// <summary>Um movimento de despesa na subcategoria dada; devolve o seu id.</summary>
    static async Task<int> Movimento(int subcategoryId)
    {
        var conta = await Contas.AddAsync(new Account { Nome = "Conta " + subcategoryId });
        var m = await TestHost.Get<IMovementRepository>().AddAsync(
            new Movement { AccountId = conta.Id, Tipo = TipoMovimento.Saida, Valor = 40m, Descricao = "Veterinário" },
            [new MovementSplitInput(subcategoryId, 40m)]);
        return m.Id;
    }

    static async Task<int?> SubcategoriaDo(int movementId) =>
        (await TestHost.Get<IMovementRepository>().GetByIdAsync(movementId))!.Splits.Single().SubcategoryId;

    [Fact]
    public async Task J06_NovaCategoria_NomeEmBrancoNaoGrava()
    {
        TestHost.NewDatabase();
        var antes = (await Categorias.GetAllAsync()).Count;
        await CategoriasVm(ed => ed.Nome = " ").NewCategoryCommand.ExecuteAsync(null);
        Assert.Equal(antes, (await Categorias.GetAllAsync()).Count);

        var vm = CategoriasVm(ed => { ed.Nome = " Animais "; ed.Tipo = TipoCategoria.Despesa; ed.Cor = "#AA5500"; });
        await vm.NewCategoryCommand.ExecuteAsync(null);
        var nova = vm.Categories.Single(c => c.Nome == "Animais");
        Assert.Equal((TipoCategoria.Despesa, "#AA5500"), (nova.Tipo, nova.Cor));
    }

    [Fact]
    public async Task J07_EditarCategoria_VistoNasListasDosMovimentos()
    {
        TestHost.NewDatabase();
        var vm = CategoriasVm(ed => ed.Nome = "Comida");
        await Selecionar(vm, "Alimentação");
        await vm.EditCategoryCommand.ExecuteAsync(null);

        Assert.Contains(vm.Categories, c => c.Nome == "Comida");
        Assert.Contains("Comida > Supermercado", await OpcoesDespesa());
        Assert.DoesNotContain("Alimentação > Supermercado", await OpcoesDespesa());
    }

    [Fact]
    public async Task J08_EliminarCategoria_ApagaSubcategoriasEMovimentosFicamSemCategoria()
    {
        TestHost.NewDatabase();
        var perguntas = new List<string>();
        var vm = CategoriasVm(perguntas: perguntas, confirma: false);
        await Selecionar(vm, "Saúde");
        var cat = vm.SelectedCategory!;
        var sub = vm.Subcategories.First();
        var movimento = await Movimento(sub.Id);
        var recorrente = await TestHost.Get<IRecurringMovementRepository>().AddAsync(new RecurringMovement
        { Descricao = "Seguro", AccountId = (await Contas.GetAllAsync()).First().Id, Valor = 20m, CategoryId = cat.Id, SubcategoryId = sub.Id });

        await vm.DeleteCategoryCommand.ExecuteAsync(null);
        Assert.NotNull(await Categorias.GetByIdAsync(cat.Id));

        vm.ConfirmAsync = msg => { perguntas.Add(msg); return Task.FromResult(true); };
        await vm.DeleteCategoryCommand.ExecuteAsync(null);
        Assert.All(perguntas, p => Assert.Equal("Eliminar a categoria \"Saúde\" e todas as suas subcategorias?", p));
        Assert.Null(await Categorias.GetByIdAsync(cat.Id));
        Assert.Empty(await Subcategorias.GetByCategoryAsync(cat.Id));
        Assert.DoesNotContain(await OpcoesDespesa(), o => o.StartsWith("Saúde"));
        Assert.Null(await SubcategoriaDo(movimento));
        var r = await TestHost.Get<IRecurringMovementRepository>().GetByIdAsync(recorrente.Id);
        Assert.Equal((null, null), (r!.CategoryId, r.SubcategoryId));
    }

    [Fact]
    public async Task J09_NovaSubcategoria_DaCategoriaSelecionada()
    {
        TestHost.NewDatabase();
        var vm = CategoriasVm(sub: ed => ed.Nome = "");
        await Selecionar(vm, "Lazer");
        var antes = vm.Subcategories.Count;
        await vm.NewSubcategoryCommand.ExecuteAsync(null);
        Assert.Equal(antes, vm.Subcategories.Count);

        vm = CategoriasVm(sub: ed => { ed.Nome = "Cinema"; ed.Icone = " "; });
        await Selecionar(vm, "Lazer");
        await vm.NewSubcategoryCommand.ExecuteAsync(null);
        var nova = vm.Subcategories.Single(s => s.Nome == "Cinema");
        Assert.Equal((vm.SelectedCategory!.Id, (string?)null), (nova.CategoryId, nova.Icone));
        Assert.Contains("Lazer > Cinema", await OpcoesDespesa());
    }

    [Fact]
    public async Task J10_EditarSubcategoria()
    {
        TestHost.NewDatabase();
        var vm = CategoriasVm(sub: ed => { ed.Nome = "Mercearia"; ed.Ativa = true; });
        await Selecionar(vm, "Alimentação");
        vm.SelectedSubcategory = vm.Subcategories.Single(s => s.Nome == "Supermercado");
        await vm.EditSubcategoryCommand.ExecuteAsync(null);

        Assert.Contains(vm.Subcategories, s => s.Nome == "Mercearia");
        Assert.Contains("Alimentação > Mercearia", await OpcoesDespesa());
        Assert.DoesNotContain("Alimentação > Supermercado", await OpcoesDespesa());
    }

    [Fact]
    public async Task J11_EliminarSubcategoria_MovimentoFicaSemCategoria()
    {
        TestHost.NewDatabase();
        var perguntas = new List<string>();
        var vm = CategoriasVm(perguntas: perguntas);
        await Selecionar(vm, "Alimentação");
        var sub = vm.Subcategories.Single(s => s.Nome == "Cafés");
        var movimento = await Movimento(sub.Id);
        vm.SelectedSubcategory = sub;
        await vm.DeleteSubcategoryCommand.ExecuteAsync(null);

        Assert.Equal("Eliminar a subcategoria \"Cafés\"?", Assert.Single(perguntas));
        Assert.DoesNotContain(vm.Subcategories, s => s.Id == sub.Id);
        Assert.DoesNotContain("Alimentação > Cafés", await OpcoesDespesa());
        Assert.Null(await SubcategoriaDo(movimento));
    }

    [AvaloniaFact]
    public async Task J12_NovaNoEditorDeMovimento_CriaOuReusaCategoriaESeleciona()
    {
        TestHost.NewDatabase();
        var conta = await Contas.AddAsync(new Account { Nome = "Conta" });
        var vm = new MovementEditorViewModel([conta], Subcategorias, TestHost.Get<IAttachmentService>(), []);
        var win = new MovementEditorWindow(vm);
        win.Show();
        while (vm.PrimeiroSplit is null) await Task.Delay(20);
        var categorias = (await Categorias.GetAllAsync()).Count;

        async Task<QuickCategoryViewModel> Criar(string categoria, string subcategoria)
        {
            var run = vm.NovaCategoriaCommand.ExecuteAsync(null);
            while (win.OwnedWindows.Count == 0) await Task.Delay(20);
            var dlg = Assert.IsType<QuickCategoryDialog>(win.OwnedWindows.Single());
            var q = (QuickCategoryViewModel)dlg.DataContext!;
            q.Categoria = categoria;
            Assert.False(q.IsValid);
            q.Subcategoria = subcategoria;
            dlg.GetLogicalDescendants().OfType<Button>().Single(b => "Criar".Equals(b.Content))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await run;
            return q;
        }

        var q = await Criar("alimentação", "Padaria");
        Assert.Contains("Alimentação", q.CategoriasExistentes);
        Assert.DoesNotContain("Salário", q.CategoriasExistentes);
        Assert.Equal("Alimentação > Padaria", vm.PrimeiroSplit!.SelectedSubcategory!.Display);
        Assert.Equal(categorias, (await Categorias.GetAllAsync()).Count);

        await Criar("Viagens", "Hotel");
        Assert.Equal("Viagens > Hotel", vm.PrimeiroSplit!.SelectedSubcategory!.Display);
        Assert.Contains(vm.SubcategoryOptions, o => o.Display == "Viagens > Hotel");
        Assert.Equal(TipoCategoria.Despesa, (await Categorias.GetAllAsync()).Single(c => c.Nome == "Viagens").Tipo);
        win.Close();
    }
}
