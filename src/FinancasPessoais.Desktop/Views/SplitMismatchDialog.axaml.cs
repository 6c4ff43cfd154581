using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Pergunta o que fazer quando a soma das partes de um split diverge do valor do movimento.
/// Devolve <c>true</c> para ajustar o movimento para a soma das partes, <c>false</c> para voltar
/// atrás e corrigir os valores das partes.
/// </summary>
public partial class SplitMismatchDialog : Window
{
    public SplitMismatchDialog() => InitializeComponent();

    public SplitMismatchDialog(decimal soma, decimal valorMovimento)
        : this()
    {
        decimal diferenca = soma - valorMovimento;
        string desvio = diferenca > 0m
            ? $"{diferenca:N2} € a mais"
            : $"{-diferenca:N2} € a menos";

        MessageText.Text = $"As partes somam {soma:N2} €, mas o movimento é de {valorMovimento:N2} € " +
                           $"({desvio}).";
        HintText.Text = "Pode voltar atrás e corrigir os valores das partes, ou deixar que o movimento " +
                        "passe a valer o que as partes somam.";
        AjustarButton.Content = $"Ajustar o movimento para {soma:N2} €";
    }

    private void OnAjustarClick(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCorrigirClick(object? sender, RoutedEventArgs e) => Close(false);
}
