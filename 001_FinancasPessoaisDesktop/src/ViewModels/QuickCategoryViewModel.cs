using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// VM do popup rápido categoria + subcategoria.
/// Expõe as categorias existentes para escolha e valida que ambos
/// os campos estão preenchidos.
/// </summary>
public partial class QuickCategoryViewModel : ObservableObject
{
    public QuickCategoryViewModel(IReadOnlyList<string> categoriasExistentes)
    {
        CategoriasExistentes = categoriasExistentes;
    }

    public IReadOnlyList<string> CategoriasExistentes { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _categoria = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _subcategoria = string.Empty;

    public bool IsValid => !string.IsNullOrWhiteSpace(Categoria)
                        && !string.IsNullOrWhiteSpace(Subcategoria);

    public QuickCategoryResult ToResult() => new(Categoria.Trim(), Subcategoria.Trim());
}

public record QuickCategoryResult(string Categoria, string Subcategoria);
