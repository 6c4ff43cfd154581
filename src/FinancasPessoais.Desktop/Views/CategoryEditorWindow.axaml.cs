/*
 * Shows a category editor bound to a supplied view model and closes with ApplyToModel's result on
 * a valid save, or with null on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Janela modal para criar/editar uma categoria.
/// </summary>
public partial class CategoryEditorWindow : Window
{
    public CategoryEditorWindow()
    {
        InitializeComponent();
    }

    /// <param name="vm">VM previamente preenchida.</param>
    public CategoryEditorWindow(CategoryEditorViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Save is ignored while no editor view model is bound or it reports invalid, so the window
        // stays open.
        if (DataContext is not CategoryEditorViewModel vm || !vm.IsValid)
        {
            return;
        }
        Close(vm.ApplyToModel());
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
