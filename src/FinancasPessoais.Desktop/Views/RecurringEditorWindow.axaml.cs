/*
 * Dialog for editing a recurring entry: it loads its view model once shown, closes with the model
 * built from the edits on a valid save, and closes with null on cancel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

public partial class RecurringEditorWindow : Window
{
    public RecurringEditorWindow()
    {
        InitializeComponent();
    }

    public RecurringEditorWindow(RecurringEditorViewModel vm) : this()
    {
        DataContext = vm;
        // Loading starts only after the window opens.
        Opened += async (_, _) => await vm.LoadAsync();
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // An invalid form or missing view model leaves the dialog open.
        if (DataContext is not RecurringEditorViewModel vm || !vm.IsValid)
        {
            return;
        }

        Close(vm.ApplyToModel());
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // A null result tells the caller nothing was saved.
        Close(null);
    }
}
