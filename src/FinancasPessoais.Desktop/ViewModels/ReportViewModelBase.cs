/*
 * Shared base for report view models: a subclass fills Table and sets HasData, and each export
 * command then asks the shell's save dialog for a path and writes the table as CSV or PDF through
 * ReportExporter. The shell must assign PickSaveFileAsync, or both commands return without doing
 * anything. AlertAsync is optional and only reports outcomes to the user. The file also defines
 * the expense and income options used by per-line reports.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Desktop.Reports;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Base partilhada pelos ViewModels dos relatórios: estado "tem dados / em curso"
/// e os comandos de exportação.
/// <para>
/// A tabela exportada é a que as subclasses guardam em <see cref="Table"/>.
/// </para>
/// </summary>
public abstract partial class ReportViewModelBase : ObservableObject
{
    /// <summary>
    /// HasData is the CanExecute of both export commands, and these attributes make the buttons
    /// re-query it whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExportCsvCommand)), NotifyCanExecuteChangedFor(nameof(ExportPdfCommand))]
    private bool _hasData;

    [ObservableProperty]
    private bool _isBusy;

    protected ReportTable? Table { get; set; }

    /// <summary>Diálogo "Guardar como…" do shell.</summary>
    public Func<string, string, Task<string?>>? PickSaveFileAsync { get; set; }

    /// <summary>Notificações ao utilizador (sucesso/erro).</summary>
    public Func<string, Task>? AlertAsync { get; set; }

    /// <summary>Nome base do ficheiro (sem data nem extensão).</summary>
    protected abstract string FileBaseName { get; }

    [RelayCommand(CanExecute = nameof(HasData))]
    private async Task ExportCsvAsync()
    {
        // A missing table or missing dialog hook ends the command silently, with no alert.
        if (Table is null || PickSaveFileAsync is null) return;
        // The suggested name is FileBaseName, a dash, today's date as yyyy-MM-dd and the
        // extension, which is also passed as the second argument.
        var path = await PickSaveFileAsync(
            $"{FileBaseName}-{DateTime.Today:yyyy-MM-dd}.csv", "csv");
        // A null or empty path is treated as a cancelled dialog, and nothing is written.
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            await ReportExporter.ExportCsvAsync(Table, path);
        }
        catch (Exception ex)
        {
            // A successful CSV export shows no confirmation; only failures reach the user.
            if (AlertAsync is not null) await AlertAsync("Falha a exportar CSV: " + ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasData))]
    private async Task ExportPdfAsync()
    {
        if (Table is null || PickSaveFileAsync is null) return;
        var path = await PickSaveFileAsync(
            $"{FileBaseName}-{DateTime.Today:yyyy-MM-dd}.pdf", "pdf");
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // PDF export is synchronous, so it runs entirely on the command's calling thread
            // before the success alert.
            ReportExporter.ExportPdf(Table, path);
            if (AlertAsync is not null) await AlertAsync("PDF criado com sucesso.\n\n" + path);
        }
        catch (Exception ex)
        {
            if (AlertAsync is not null) await AlertAsync("Falha a exportar PDF: " + ex.Message);
        }
    }
}

/// <summary>Tipo de movimento alvo de um relatório por linha (despesas/receitas).</summary>
public record ReportTipoOption(string Display, TipoMovimento Tipo)
{
    public static readonly ReportTipoOption Despesa = new("Despesas", TipoMovimento.Saida);
    public static readonly ReportTipoOption Receita = new("Receitas", TipoMovimento.Entrada);

    /// <summary>
    /// Holds the two options, with Despesa first.
    /// </summary>
    public static ReportTipoOption[] All { get; } = [Despesa, Receita];
}
