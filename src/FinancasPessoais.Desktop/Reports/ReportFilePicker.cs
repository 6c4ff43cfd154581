using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace FinancasPessoais.Desktop.Reports;

/// <summary>Diálogo "Guardar como…" partilhado pelas exportações (CSV, PDF).</summary>
public static class ReportFilePicker
{
    /// <returns>O caminho local escolhido, ou null se o utilizador cancelar.</returns>
    public static async Task<string?> PickSaveAsync(TopLevel owner, string defaultName, string ext)
    {
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exportar (" + ext.ToUpperInvariant() + ")",
            SuggestedFileName = defaultName,
            DefaultExtension = ext,
            FileTypeChoices = [new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = ["*." + ext] }],
        });
        return file?.Path.LocalPath;
    }
}
