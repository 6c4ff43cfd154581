using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// ViewModel do diálogo rápido para criar uma categoria/subcategoria
/// sem sair do formulário "Registar compra".
/// </summary>
public partial class QuickCategoryViewModel : ObservableObject
{
    private readonly IReadOnlyList<CategoryOption> _subcategoryChoices;

    /// <summary>Categorias existentes (para autocompletar/validar duplicados).</summary>
    public IReadOnlyList<string> CategoriasExistentes { get; }

    /// <summary>Nome da categoria.</summary>
    [ObservableProperty] private string _categoria = string.Empty;

    /// <summary>Nome da subcategoria (obrigatória).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _subcategoria = string.Empty;

    public QuickCategoryViewModel(
        IReadOnlyList<CategoryOption> subcategoryChoices,
        IEnumerable<string> subcategoryNames)
    {
        _subcategoryChoices  = subcategoryChoices;
        CategoriasExistentes = subcategoryChoices
            .Select(c => c.Subcategory)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Válido se subcategoria não vazia.</summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Subcategoria);
}
