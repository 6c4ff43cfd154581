/*
 * Drives the report view models and the exporter end to end over the data that ReportSeed writes.
 * Each view model test sets a range, runs RunCommand and checks rows and totals against sums from
 * that seed. Drill-downs are observed by swapping ShowDetailAsync for a recorder, and exports by
 * swapping PickSaveFileAsync for fixed paths. ExporterTests feeds the exporter a synthetic table
 * and reads the PDF back through PdfText, which rebuilds the text from the glyph codes the PDF
 * draws.
 */
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;
using FinancasPessoais.Desktop.Views;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace FinancasPessoais.Tests;

/// <summary>Dados dos relatórios (2025): duas contas, três meses, subcategorias, um split e uma transferência.</summary>
internal static class ReportSeed
{
    /// <summary>
    /// Each call opens a new file, so every test starts from the same rows. These hold expenses of
    /// 220 from January to March, income of 1200 from two rents, and a 200 transfer from Banco to
    /// Carteira on 5 March.
    /// </summary>
    public static async Task<(Account Banco, Account Carteira)> SeedAsync()
    {
        TestHost.NewDatabase();
        var accounts = TestHost.Get<IAccountRepository>();
        var banco = await accounts.AddAsync(new Account { Nome = "Banco", Tipo = TipoConta.Bancaria, SaldoInicial = 1000m });
        var carteira = await accounts.AddAsync(new Account { Nome = "Carteira", Tipo = TipoConta.Pessoal, SaldoInicial = 50m });
        var subs = await TestHost.Get<ISubcategoryRepository>().GetAllOptionsAsync();
        // Subcategories are found by name among the defaults of a new file, and First throws if a
        // name is absent.
        int S(string nome) => subs.First(s => s.Name == nome).Id;
        await Add(banco, 1, 10, TipoMovimento.Saida, 100m, "Continente", (S("Supermercado"), 100m));
        await Add(banco, 1, 20, TipoMovimento.Entrada, 600m, "Renda T1", (S("Rendas"), 600m));
        await Add(banco, 2, 12, TipoMovimento.Saida, 50m, "Continente", (S("Supermercado"), 50m));
        await Add(carteira, 2, 15, TipoMovimento.Saida, 40m, "Galp", (S("Combustível"), 40m));
        await Add(banco, 3, 3, TipoMovimento.Saida, 30m, "Pingo Doce", (S("Supermercado"), 20m), (S("Farmácia"), 10m));
        await TestHost.Get<ITransferRepository>().CreateAsync(banco.Id, carteira.Id, 200m, new DateOnly(2025, 3, 5), "Levantamento");
        await Add(banco, 3, 20, TipoMovimento.Entrada, 600m, "Renda T1", (S("Rendas"), 600m));
        return (banco, carteira);
    }

    public static async Task Add(Account conta, int mes, int dia, TipoMovimento tipo, decimal valor, string descricao,
        params (int? Sub, decimal Valor)[] splits)
    {
        await TestHost.Get<IMovementRepository>().AddAsync(
            new Movement { AccountId = conta.Id, Data = new DateOnly(2025, mes, dia), Tipo = tipo, Valor = valor, Descricao = descricao },
            splits.Select(s => new MovementSplitInput(s.Sub, s.Valor)).ToList());
        // Registering each description as a designation lets it appear in lists such as
        // CategoryReportViewModel.Designacoes.
        await TestHost.Get<IDesignacaoRepository>().EnsureExistsAsync(descricao);
    }
}

public class ReportsTests
{
    private static readonly DateTimeOffset Jan1 = new(new DateTime(2025, 1, 1)), Mar31 = new(new DateTime(2025, 3, 31));

    private static List<(string Titulo, IReadOnlyList<MovementDetailLine> Linhas)> Capture(
        Action<Func<string, string, IReadOnlyList<MovementDetailLine>, Task>> set)
    {
        // The recorder stores each title and line list, ignores the middle argument and completes
        // at once. The returned list starts empty and fills as drill-downs run.
        var shown = new List<(string, IReadOnlyList<MovementDetailLine>)>();
        set((t, _, l) => { shown.Add((t, l)); return Task.CompletedTask; });
        return shown;
    }

    [Fact]
    public async Task J46_PorCategoria_DespesasEReceitas_ComDrillDown()
    {
        await ReportSeed.SeedAsync();
        var vm = TestHost.Get<CategoryReportViewModel>();
        var shown = Capture(h => vm.ShowDetailAsync = h);
        await vm.InitializeAsync();
        Assert.Contains("Pingo Doce", vm.Designacoes);

        vm.De = Jan1; vm.Ate = Mar31;
        await vm.RunCommand.ExecuteAsync(null);
        // A row with no Subcategoria names a category and is followed by its subcategory rows.
        // Drilling into index 1, Supermercado, lists both Continente movements and the 20 Pingo
        // Doce share.
        Assert.Equal(["Alimentação", "Supermercado", "Transportes", "Combustível", "Saúde", "Farmácia"],
            vm.Linhas.Select(l => l.Subcategoria ?? l.Categoria));
        Assert.Equal(220m, vm.Total);
        Assert.Equal(3, vm.Series.Length);
        Assert.True(vm.ExportPdfCommand.CanExecute(null));

        await vm.DrillDownCommand.ExecuteAsync(vm.Linhas[1]);
        Assert.Equal("Alimentação › Supermercado", shown[0].Titulo);
        Assert.Equal([100m, 50m, 20m], shown[0].Linhas.Select(l => l.Valor));

        vm.SelectedTipo = ReportTipoOption.Receita;
        await vm.RunCommand.ExecuteAsync(null);
        Assert.Equal(("Rendimentos", 1200m), (vm.Linhas[0].Categoria, vm.Total));

        vm.SelectedTipo = ReportTipoOption.Despesa; vm.FiltroDesignacao = "Continente";
        await vm.RunCommand.ExecuteAsync(null);
        Assert.Equal(150m, vm.Total);
    }

    [Fact]
    public async Task J47_ReceitasVsDespesas_DozeMeses_DrillDownNumMes()
    {
        await ReportSeed.SeedAsync();
        var vm = TestHost.Get<IncomeExpenseReportViewModel>();
        var shown = Capture(h => vm.ShowDetailAsync = h);
        // A range ending on 31 December yields twelve rows, empty months included, and a net total
        // of 1200 - 220 = 980.
        vm.De = Jan1; vm.Ate = new DateTimeOffset(new DateTime(2025, 12, 31));
        await vm.RunCommand.ExecuteAsync(null);

        Assert.Equal(12, vm.Linhas.Count);
        Assert.Equal((600m, 100m), (vm.Linhas[0].Receitas, vm.Linhas[0].Despesas));
        Assert.Equal((1200m, 220m, 980m), (vm.TotalReceitas, vm.TotalDespesas, vm.TotalLiquido));
        Assert.Equal(12, vm.XAxes[0].Labels!.Count);

        // March shows both Pingo Doce split shares and the rent, but not the 5 March transfer.
        await vm.DrillDownCommand.ExecuteAsync(vm.Linhas[2]);
        Assert.Equal([20m, 10m, 600m], shown[0].Linhas.Select(l => l.Valor));
        Assert.All(shown[0].Linhas, l => Assert.Equal(3, l.Data.Month));
    }

    [AvaloniaFact]
    public void J47_SeparadorMostradoAntesDeGerar_NaoFalha()
    {
        // The view is shown before any report has run. Running the dispatcher jobs renders it, and
        // the test passes as long as nothing throws.
        TestHost.NewDatabase();
        var window = new Window { Content = new IncomeExpenseReportView { DataContext = TestHost.Get<IncomeExpenseReportViewModel>() } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        window.Close();
    }

    [Fact]
    public async Task J48_Extrato_SaldosBatemCertoESemContaNaoGera()
    {
        TestHost.NewDatabase();
        var vazio = TestHost.Get<AccountStatementReportViewModel>();
        await vazio.InitializeAsync();
        // A new file has no accounts, so the statement cannot be generated.
        Assert.False(vazio.RunCommand.CanExecute(null));

        var (banco, _) = await ReportSeed.SeedAsync();
        var vm = TestHost.Get<AccountStatementReportViewModel>();
        await vm.InitializeAsync();
        Assert.Equal(banco.Id, vm.SelectedConta!.Id);
        vm.De = new DateTimeOffset(new DateTime(2025, 2, 1)); vm.Ate = Mar31;
        await vm.RunCommand.ExecuteAsync(null);

        // From 1 February the opening balance is 1000 + 600 - 100 = 1500. The lines are the 12
        // February expense, Pingo Doce, the 200 transfer out and the rent, giving 1820. The
        // statement includes the transfer that the other reports leave out.
        Assert.Equal(1500m, vm.SaldoInicial);
        Assert.Equal([-50m, -30m, -200m, 600m], vm.Linhas.Select(l => l.Valor));
        Assert.Equal(1820m, vm.SaldoFinal);
        Assert.Equal(vm.SaldoFinal, vm.SaldoInicial + vm.Linhas.Sum(l => l.Valor));
        Assert.Equal(vm.SaldoFinal, vm.Linhas[^1].SaldoAcumulado);
    }

    [Fact]
    public async Task J49_PorDesignacao_ComDrillDown()
    {
        await ReportSeed.SeedAsync();
        var vm = TestHost.Get<DesignationReportViewModel>();
        var shown = Capture(h => vm.ShowDetailAsync = h);
        vm.De = Jan1; vm.Ate = Mar31;
        await vm.RunCommand.ExecuteAsync(null);

        Assert.Equal(["Continente", "Galp", "Pingo Doce"], vm.Linhas.Select(l => l.Designacao));
        // Continente holds 150 of the 220. Drilling into Pingo Doce adds its split shares back up
        // to the movement's 30.
        Assert.Equal(150m / 220m * 100m, (decimal)vm.Linhas[0].Percentagem, 6);
        await vm.DrillDownCommand.ExecuteAsync(vm.Linhas[2]);
        Assert.Equal(30m, shown[0].Linhas.Sum(l => l.Valor));
    }

    [Fact]
    public async Task J50_CategoriaPorMes_ExportaCsvEPdf()
    {
        await ReportSeed.SeedAsync();
        var vm = TestHost.Get<CategoryMonthlyReportViewModel>();
        vm.De = Jan1; vm.Ate = Mar31;
        await vm.RunCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.Meses.Count);
        var alimentacao = vm.Linhas.Single(l => l.Categoria == "Alimentação");
        Assert.Equal([100m, 50m, 20m], alimentacao.ValoresPorMes);
        Assert.Equal(170m, alimentacao.Total);

        var csv = Path.Combine(TestHost.Root, "mensal.csv");
        var pdf = Path.ChangeExtension(csv, "pdf");
        // The save dialog is replaced by a function that picks the path by the requested
        // extension, so both exports run unattended.
        vm.PickSaveFileAsync = (_, ext) => Task.FromResult<string?>(ext == "csv" ? csv : pdf);
        await vm.ExportCsvCommand.ExecuteAsync(null);
        await vm.ExportPdfCommand.ExecuteAsync(null);
        var linhas = File.ReadAllLines(csv);
        // Headers and numbers follow the pt-PT culture that TestHost sets. February's total is 50
        // + 40 = 90.
        Assert.Equal("Categoria;jan. 25;fev. 25;mar. 25;Total", linhas[0]);
        Assert.Equal("Total;100,00;90,00;30,00;220,00", linhas[^1]);
        Assert.Contains("Transportes", ExporterTests.PdfText(pdf));
    }
}

public class ExporterTests
{
    /// <summary>
    /// Builds a table with one text column followed by colunas - 1 numeric ones. Its first row
    /// holds a semicolon and quotes so that CSV quoting is exercised.
    /// </summary>
    private static ReportTable Tabela(int colunas, int linhas) => new()
    {
        Title = "Despesas por designação",
        Columns = ["Designação", .. Enumerable.Range(1, colunas - 1).Select(i => "Mes" + i)],
        Rows = Enumerable.Range(1, linhas).Select(r => (IReadOnlyList<string>)
            [r == 1 ? "Café; \"Central\"" : "Linha" + r, .. Enumerable.Range(1, colunas - 1).Select(_ => "12 345,67")]).ToList(),
        TotalsRow = ["Total", .. Enumerable.Range(1, colunas - 1).Select(_ => "99 999,99")],
        NumericColumns = Enumerable.Range(1, colunas - 1).ToList(),
    };

    [Fact]
    public async Task Csv_CabecalhoLinhasETotais_ComBomEAspas()
    {
        var path = Path.Combine(TestHost.Root, "t.csv");
        await ReportExporter.ExportCsvAsync(Tabela(3, 2), path);

        // The file starts with the UTF-8 byte order mark. The first row is quoted, with inner
        // quotes doubled, because it contains the separator.
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(path)[..3]);
        Assert.Equal(["Designação;Mes1;Mes2", "\"Café; \"\"Central\"\"\";12 345,67;12 345,67",
            "Linha2;12 345,67;12 345,67", "Total;99 999,99;99 999,99"], File.ReadAllLines(path, Encoding.UTF8));
    }

    [Fact]
    public void Pdf_TemOTextoDaTabela_EmVariasPaginasESemCortarTabelasLargas()
    {
        var path = Path.Combine(TestHost.Root, "t.pdf");
        ReportExporter.ExportPdf(Tabela(3, 80), path);
        var text = PdfText(path);
        Assert.Contains("Despesas por designação", text);
        Assert.Contains("Linha80", text);
        Assert.Contains("99 999,99", text);
        Assert.True(PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount > 1);

        ReportExporter.ExportPdf(Tabela(14, 2), path);  // um mês por coluna: nenhum número cortado
        // Only the totals row holds 99 999,99, so thirteen matches mean every numeric totals cell
        // of the 14-column table is drawn whole.
        Assert.Equal(13, Regex.Matches(PdfText(path), "99 999,99").Count);
    }

    /// <summary>Texto de um PDF do PdfSharpCore: as cadeias dos Tj lidas pelos mapas ToUnicode das fontes.</summary>
    internal static string PdfText(string path)
    {
        // Every stream is decoded from its filters and read as Latin-1, so each byte maps to one
        // character.
        var streams = PdfReader.Open(path, PdfDocumentOpenMode.Import).Internals.GetAllObjects()
            .OfType<PdfDictionary>().Where(d => d.Stream is not null)
            .Select(d => Encoding.Latin1.GetString(d.Stream.UnfilteredValue)).ToList();
        var map = new Dictionary<int, char>();
        // Each ToUnicode bfrange maps a run of glyph codes to consecutive characters, so
        // <0003><0005><0041> gives 3 to A, 4 to B and 5 to C. TryAdd keeps the first mapping when
        // fonts reuse a code.
        foreach (Match m in streams.SelectMany(s => Regex.Matches(s, "<([0-9A-F]{4})><([0-9A-F]{4})><([0-9A-F]{4})>")))
            for (int g = Convert.ToInt32(m.Groups[1].Value, 16), u = Convert.ToInt32(m.Groups[3].Value, 16);
                 g <= Convert.ToInt32(m.Groups[2].Value, 16); g++, u++)
                map.TryAdd(g, (char)u);
        return string.Join("\n", streams.SelectMany(s => Regex.Matches(s, @"<([0-9A-F\s]+)> Tj")).Select(m =>
        {
            // Each Tj hex string loses its whitespace and is read as four-digit glyph codes. Codes
            // with no mapping become a question mark, and each string becomes one line of the
            // result.
            var hex = Regex.Replace(m.Groups[1].Value, @"\s", "");
            return string.Concat(Enumerable.Range(0, hex.Length / 4)
                .Select(i => map.GetValueOrDefault(Convert.ToInt32(hex.Substring(i * 4, 4), 16), '?')));
        }));
    }
}
