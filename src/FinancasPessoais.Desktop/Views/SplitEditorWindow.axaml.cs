using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Janela modal de divisão de movimento. O Confirmar devolve o
/// <c>SplitEditorResult</c> para o chamador.
/// </summary>
public partial class SplitEditorWindow : Window
{
    public SplitEditorWindow()
    {
        InitializeComponent();
    }

    public SplitEditorWindow(SplitEditorViewModel vm) : this()
    {
        DataContext = vm;
        vm.OpenNewCategoryAsync = tipo => QuickCategoryFlow.RunAsync(this, tipo);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
        => Close(null);

    private async void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SplitEditorViewModel vm)
            return;

        // Soma bate: confirma direto.
        if (vm.SomaCoincide)
        {
            Close(new SplitEditorResult(vm.Snapshot(), null));
            return;
        }

        // Soma a zero: confirma sem alterar o valor do movimento.
        if (vm.Soma == 0m)
        {
            Close(new SplitEditorResult(vm.Snapshot(), null));
            return;
        }

        // Divergente com partes: avisa, e a soma passa a ser o valor do movimento.
        var soma = vm.Soma;
        var continua = await new SplitMismatchDialog(soma, vm.ValorMovimento).ShowDialog<bool>(this);
        if (!continua)
            return;

        Close(new SplitEditorResult(vm.Snapshot(), soma));
    }
}
