using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Popup de criação de categoria aberto a partir do editor de movimento. Devolve o
/// <see cref="QuickCategoryResult"/> preenchido, ou <c>null</c> se o utilizador cancelar.
/// </summary>
public partial class QuickCategoryDialog : Window
{
    public QuickCategoryDialog()
    {
        InitializeComponent();
    }

    public QuickCategoryDialog(QuickCategoryViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnCreateClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not QuickCategoryViewModel vm || !vm.IsValid)
        {
            return;
        }

        Close(vm.ToResult());
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
