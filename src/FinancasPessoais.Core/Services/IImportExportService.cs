using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

/// <summary>Import/export CSV de movimentos.</summary>
public interface IImportExportService
{
    /// <summary>Exporta os movimentos indicados para CSV.</summary>
    Task<ExportReport> ExportMovementsAsync(string destinationPath, IReadOnlyList<Movement> movements, CancellationToken ct = default);

    /// <summary>Gera o modelo Excel (.xlsx) para importação. <paramref name="contaDestino"/> é opcional.</summary>
    Task WriteImportTemplateAsync(string destinationPath, string? contaDestino = null, CancellationToken ct = default);

    /// <summary>Importa um CSV para o cofre. <paramref name="defaultAccountId"/>: conta usada quando a conta não vem preenchida no CSV.</summary>
    Task<ImportReport> ImportMovementsAsync(string sourcePath, int? defaultAccountId = null, CancellationToken ct = default);

    /// <summary>Lê o CSV em pré-visualização, sem escrever nada no cofre.</summary>
    Task<ImportPreview> PreviewImportAsync(string sourcePath, CancellationToken ct = default);
}
