using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FinancasPessoais.Desktop.Views;

/// <summary>Pergunta sim/não: fecha com true em Confirmar, false em Cancelar ou ao fechar a janela.</summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    public ConfirmDialog(string message) : this()
    {
        MessageText.Text = message;
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
