/*
 * Copies an existing Category into editable properties, or starts from a new one. ApplyToModel
 * then writes the trimmed values back into that same instance and returns it. ApplyToModel does
 * not check IsValid itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// ViewModel do diálogo de criação/edição de categorias.
/// </summary>
public partial class CategoryEditorViewModel : ObservableObject
{
    private readonly Category _category;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _nome = string.Empty;

    [ObservableProperty]
    private TipoCategoria _tipo;

    [ObservableProperty]
    private string? _icone;

    [ObservableProperty]
    private string? _cor;

    [ObservableProperty]
    private bool _ativa = true;

    public CategoryEditorViewModel(Category? existing)
    {
        if (existing is null)
        {
            _category = new Category();
            IsNew = true;
        }
        else
        {
            // The instance is kept and changed in place, so the returned model keeps its Id and
            // any fields this editor does not show.
            _category = existing;
            IsNew = false;
            Nome = existing.Nome;
            Tipo = existing.Tipo;
            Icone = existing.Icone;
            Cor = existing.Cor;
            Ativa = existing.Ativa;
        }
    }

    public bool IsNew { get; }
    public string Title => IsNew ? "Nova categoria" : "Editar categoria";
    /// <summary>
    /// The name must contain a non-space character, so "   " is invalid.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Nome);
    /// <summary>
    /// Lists every TipoCategoria value for a selection control.
    /// </summary>
    public Array TiposCategoria => Enum.GetValues<TipoCategoria>();

    public Category ApplyToModel()
    {
        _category.Nome = Nome.Trim();
        _category.Tipo = Tipo;
        // A blank icon or colour is stored as null, not as empty text. For example, " x " becomes
        // "x" and "  " becomes null.
        _category.Icone = string.IsNullOrWhiteSpace(Icone) ? null : Icone.Trim();
        _category.Cor = string.IsNullOrWhiteSpace(Cor) ? null : Cor.Trim();
        _category.Ativa = Ativa;
        return _category;
    }
}
