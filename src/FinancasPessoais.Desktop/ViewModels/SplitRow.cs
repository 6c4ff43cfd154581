/*
 * Holds the split editor's data: each SplitRow is one editable line whose generated observable
 * properties notify bound controls, and SplitEditorResult pairs the confirmed rows with an
 * optional new amount.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

// Resultado devolvido quando o utilizador confirma o editor de divisões.
public record SplitEditorResult(IReadOnlyList<SplitRow> Rows, decimal? NovoValor);

// Item da lista - cada linha pode ser uma despesa normal (com categoria) ou
// uma transferência interna (com conta destino).
public partial class SplitRow : ObservableObject
{
    /// <summary>
    /// Toggling this leaves both selections below stored as they were.
    /// </summary>
    [ObservableProperty] private bool _isTransfer;
    [ObservableProperty] private SubcategoryOption? _selectedSubcategory;
    [ObservableProperty] private Account? _selectedTransferAccount;
    [ObservableProperty] private decimal _valor;
}
