/*
 * Code-behind that only builds the view from its XAML markup.
 */
using Avalonia.Controls;

namespace FinancasPessoais.Desktop.Views;

public partial class FimDoMesView : UserControl
{
    public FimDoMesView()
    {
        InitializeComponent();
    }
}
