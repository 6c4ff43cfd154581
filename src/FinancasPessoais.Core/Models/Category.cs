/*
 * Movement category whose fields the toolkit turns into change-notifying properties, with Id and
 * UpdatedAt inherited from BaseEntity.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// Categoria de movimentos (ex: Alimentação, Salário).
/// </summary>
public partial class Category : BaseEntity
{
    [ObservableProperty]
    private string _nome = string.Empty;

    [ObservableProperty]
    private TipoCategoria _tipo;

    /// <summary>
    /// New categories start active.
    /// </summary>
    [ObservableProperty]
    private bool _ativa = true;

    [ObservableProperty]
    private string? _icone;

    [ObservableProperty]
    private string? _cor;

    [ObservableProperty]
    private decimal _orcamentoMensal;

    /// <summary>
    /// Created empty and get-only, so callers can add or remove subcategories but cannot replace
    /// the collection.
    /// </summary>
    public ICollection<Subcategory> Subcategories { get; } = new List<Subcategory>();
}
