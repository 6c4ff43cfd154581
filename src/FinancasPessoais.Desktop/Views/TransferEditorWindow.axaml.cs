/*
 * Avalonia dialog that edits a transfer through its view model and closes returning the built
 * request on save, or null on cancel.
 */
using FinancasPessoais.Desktop.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FinancasPessoais.Desktop.Views;

public partial class TransferEditorWindow : Window
{
    public TransferEditorWindow()
    {
        InitializeComponent();
    }

    public TransferEditorWindow(TransferEditorViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as TransferEditorViewModel;
        // An invalid or missing view model leaves the window open.
        if (vm == null || !vm.IsValid)
        {
            return;
        }

        Close(vm.BuildRequest());
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Null as the dialog result marks cancellation.
        Close(null);
    }
}
