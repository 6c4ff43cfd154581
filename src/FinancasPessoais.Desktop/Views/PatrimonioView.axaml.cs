/*
 * Code-behind that forwards the months ComboBox selection to the view model's SelectMesesCommand.
 */
using Avalonia.Controls;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class PatrimonioView : UserControl
{
    public PatrimonioView()
    {
        InitializeComponent();
    }

    private void OnMesesChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The command runs only when the selected item is an int and the DataContext is
        // PatrimonioViewModel; otherwise the change is ignored.
        if (DataContext is PatrimonioViewModel vm && MesesCombo.SelectedItem is int meses)
            vm.SelectMesesCommand.Execute(meses);
    }
}
