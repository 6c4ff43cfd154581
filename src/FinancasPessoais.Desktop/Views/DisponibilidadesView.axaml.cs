/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace FinancasPessoais.Desktop.Views;

public partial class DisponibilidadesView : UserControl
{
    public DisponibilidadesView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
