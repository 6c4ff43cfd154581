/*
 * Shows a movement's details in an Avalonia window: the view model becomes its data context and
 * title, and the close button closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class MovementDetailDialog : Window
{
    public MovementDetailDialog()
    {
        InitializeComponent();
    }

    public MovementDetailDialog(MovementDetailViewModel vm) : this()
    {
        DataContext = vm;
        // The title is copied once here, so later changes to the view model's title do not update
        // the window.
        Title = vm.Title;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
