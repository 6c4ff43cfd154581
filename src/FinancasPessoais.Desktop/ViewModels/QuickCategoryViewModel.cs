using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// VM do popup rápido categoria + subcategoria.
/// Expõe as categorias existentes para escolha e valida que ambos
/// os campos estão preenchidos. Cria a categoria/subcategoria sem sair
/// do formulário (ex.: "Registar compra").
/// </summary>
public partial class QuickCategoryViewModel : ObservableObject
{
    public QuickCategoryViewModel(IReadOnlyList<string> categoriasExistentes)
    {
        CategoriasExistentes = categoriasExistentes;
    }

    /// <summary>Categorias existentes (para autocompletar/validar duplicados).</summary>
    public IReadOnlyList<string> CategoriasExistentes { get; }

    /// <summary>Nome da categoria.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _categoria = string.Empty;

    /// <summary>Nome da subcategoria (obrigatória).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _subcategoria = string.Empty;

    /// <summary>Válido se categoria e subcategoria não vazias.</summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Categoria)
                        && !string.IsNullOrWhiteSpace(Subcategoria);

    public QuickCategoryResult ToResult() => new(Categoria.Trim(), Subcategoria.Trim());
}

public record QuickCategoryResult(string Categoria, string Subcategoria);
