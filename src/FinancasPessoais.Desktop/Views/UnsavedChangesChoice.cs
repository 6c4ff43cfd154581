namespace FinancasPessoais.Desktop.Views;

/// <summary>Resposta do <see cref="UnsavedChangesDialog"/> ao fechar com alterações por gravar.</summary>
public enum UnsavedChangesChoice
{
    Cancel,
    Discard,
    Backup,
}
