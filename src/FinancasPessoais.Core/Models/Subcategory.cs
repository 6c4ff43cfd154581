/*
 * Subcategory linked to its category by CategoryId, with a name, an optional icon and an active
 * flag that starts true.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

public partial class Subcategory : BaseEntity
{
    public Category? Category { get; set; }

    [ObservableProperty] private int _categoryId;
    [ObservableProperty] private string _nome = string.Empty;
    [ObservableProperty] private string? _icone;
    [ObservableProperty] private bool _ativa = true;
}
