using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>Linha de um split (subcategoria + percentagem do total).</summary>
public partial class SplitRow : ObservableObject
{
    /// <summary>Texto da subcategoria.</summary>
    [ObservableProperty] private string _subcategoria = string.Empty;

    /// <summary>Percentagem do total (0–100, uma casa decimal).</summary>
    [ObservableProperty] private decimal _percentagem;
}
