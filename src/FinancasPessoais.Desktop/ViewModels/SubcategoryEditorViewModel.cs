/*
 * Backs the subcategory form: the constructor either wraps a fresh Subcategory bound to the given
 * category or copies an existing one's fields into observable properties, the form edits those
 * properties, and ApplyToModel writes them back onto that same instance for saving.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Desktop.ViewModels;

// Formulário de criação/edição de subcategoria.
// A categoria pai é fixa durante o edit e não pode ser trocada aqui.
public partial class SubcategoryEditorViewModel : ObservableObject
{
    // Categoria à qual pertence - sempre conhecida antes do diálogo abrir,
    // fixa durante o edit. Usado no ApplyToModel.
    private readonly Subcategory _subcategory;
    /// <summary>
    /// Reapplied in ApplyToModel, so an existing subcategory always ends up under this categoryId,
    /// even if its own CategoryId differed.
    /// </summary>
    private readonly int _categoryId;

    public SubcategoryEditorViewModel(
        int categoryId,
        Subcategory? existing)
    {
        _categoryId = categoryId;
        if (existing is null)
        {
            _subcategory = new Subcategory
            {
                CategoryId = categoryId
            };
            IsNew = true;
        }
        else
        {
            _subcategory = existing;
            IsNew = false;
            Nome = existing.Nome;
            Icone = existing.Icone;
            Ativa = existing.Ativa;
        }
    }

    public bool IsNew { get; }

    public string Title => IsNew
        ? "Nova subcategoria"
        : "Editar subcategoria";

    /// <summary>
    /// IsValid is re-raised on every name change, so bound controls re-check it as the user types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid))]
    private string _nome = string.Empty;

    [ObservableProperty]
    private string? _icone;

    [ObservableProperty]
    private bool _ativa = true;

    public bool IsValid => !string.IsNullOrWhiteSpace(Nome);

    // Aplica campos editáveis ao modelo e devolve-o para persistir.
    public Subcategory ApplyToModel()
    {
        _subcategory.CategoryId = _categoryId;
        _subcategory.Nome       = Nome.Trim();
        // Blank input is stored as null: "  " becomes null, while " x " becomes "x".
        _subcategory.Icone      = string.IsNullOrWhiteSpace(Icone) ? null : Icone.Trim();
        _subcategory.Ativa      = Ativa;
        return _subcategory;
    }
}
