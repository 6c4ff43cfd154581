/*
 * Shows one account's statement for a chosen period. InitializeAsync fills the account list and
 * picks a default account. The run command fetches the statement from the report service, fills
 * the visible lines and both balances, and builds a five-column table that the inherited members
 * hold.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Extrato de movimentos de UMA conta por período — o extrato bancário, na perspectiva da conta.
/// </summary>
public partial class AccountStatementReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Amounts are formatted with Portuguese conventions, so 12.5 becomes 12,50 with a decimal
    /// comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt =
        System.Globalization.CultureInfo.GetCultureInfo("pt-PT");

    private readonly IReportService _reports;
    private readonly IAccountRepository _accountRepo;

    public ObservableCollection<Account> Contas { get; } = new();
    public ObservableCollection<StatementLine> Linhas { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand))] private Account? _selectedConta;
    /// <summary>
    /// The period defaults to running from the first day of the current month up to the present
    /// moment.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _de = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
    [ObservableProperty] private DateTimeOffset _ate = DateTimeOffset.Now;
    [ObservableProperty] private decimal _saldoInicial;
    [ObservableProperty] private decimal _saldoFinal;

    public AccountStatementReportViewModel(IReportService reports, IAccountRepository accountRepo)
    {
        _reports = reports;
        _accountRepo = accountRepo;
    }

    public async Task InitializeAsync()
    {
        Contas.Clear();
        foreach (var c in await _accountRepo.GetAllAsync()) Contas.Add(c);
        // An existing selection is kept across reloads, and only when there is none is the first
        // account picked. An empty list leaves the selection null, so the run command stays
        // disabled.
        SelectedConta ??= Contas.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(HasConta))]
    private async Task RunAsync()
    {
        if (SelectedConta is null) return;

        // IsBusy is reset in the finally block even when the service call throws.
        IsBusy = true;
        try
        {
            // Only the local calendar date of each bound is kept, and its time of day is dropped
            // before the query.
            var de = DateOnly.FromDateTime(De.LocalDateTime);
            var ate = DateOnly.FromDateTime(Ate.LocalDateTime);

            var report = await _reports.GetAccountStatementAsync(SelectedConta.Id, de, ate);

            // This replaces the previous run's lines rather than adding to them.
            Linhas.Clear();
            foreach (var l in report.Linhas) Linhas.Add(l);
            SaldoInicial = report.SaldoInicial;
            SaldoFinal = report.SaldoFinal;
            Table = BuildTable(report, de, ate);
            HasData = true;
        }
        finally { IsBusy = false; }
    }

    private bool HasConta => SelectedConta is not null;

    private ReportTable BuildTable(AccountStatementReport report, DateOnly de, DateOnly ate)
    {
        // The opening-balance row leaves the date, description slot, type and amount blank, so its
        // value sits under the Saldo column, just like the closing-balance totals row.
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "", "Saldo inicial", "", "", report.SaldoInicial.ToString("N2", Pt) },
        };
        rows.AddRange(report.Linhas.Select(l => (IReadOnlyList<string>)new[]
        {
            l.Data.ToString("dd/MM/yyyy"),
            l.Descricao,
            l.Tipo,
            l.Valor.ToString("N2", Pt),
            l.SaldoAcumulado.ToString("N2", Pt),
        }));

        // NumericColumns 3 and 4 mark Valor and Saldo, the only columns that hold N2-formatted
        // numbers.
        return new ReportTable
        {
            Title = $"Extrato — {report.Conta.Nome}",
            Subtitle = $"Período: {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}",
            Columns = new[] { "Data", "Descrição", "Tipo", "Valor", "Saldo" },
            Rows = rows,
            TotalsRow = new[] { "", "Saldo final", "", "", report.SaldoFinal.ToString("N2", Pt) },
            NumericColumns = new[] { 3, 4 },
        };
    }

    protected override string FileBaseName => "extrato";
}
