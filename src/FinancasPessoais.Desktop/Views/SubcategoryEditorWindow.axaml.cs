using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class SubcategoryEditorWindow : Window
{
    public SubcategoryEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() builds the controls before the view model becomes the DataContext.
    /// </summary>
    public SubcategoryEditorWindow(SubcategoryEditorViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // An invalid or missing editor view model leaves the window open.
        if (DataContext is not SubcategoryEditorViewModel vm || !vm.IsValid)
        {
            return;
        }

        // The result of ApplyToModel becomes the dialog's return value.
        Close(vm.ApplyToModel());
    }

    /// <summary>
    /// A null result lets the caller tell a cancel from a save.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
