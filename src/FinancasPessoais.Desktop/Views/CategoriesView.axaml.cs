/*
 * Code-behind that lets the categories view model open modal dialogs and start edits. When the
 * DataContext becomes a CategoriesViewModel, the view assigns its own dialog methods to the view
 * model's delegate properties. The view model can then await editor and confirmation results
 * without touching windows. Double-tapping a grid row runs the matching edit command, but only if
 * it can execute.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Desktop.ViewModels;
using System.Threading.Tasks;

namespace FinancasPessoais.Desktop.Views;

public partial class CategoriesView : UserControl
{
    public CategoriesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is CategoriesViewModel vm)
        {
            vm.OpenCategoryEditorAsync = OpenCategoryEditorAsync;
            vm.OpenSubcategoryEditorAsync = OpenSubcategoryEditorAsync;
            vm.ConfirmAsync = ConfirmAsync;
        }
    }

    private void OnCategoryDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ignores double taps outside any DataGridRow, such as on a header or empty area, so these
        // don't edit the current selection.
        if (e.Source is not Control c || c.FindAncestorOfType<DataGridRow>() is null) return;
        if (DataContext is CategoriesViewModel vm && vm.EditCategoryCommand.CanExecute(null))
            vm.EditCategoryCommand.Execute(null);
    }

    private void OnSubcategoryDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Control c || c.FindAncestorOfType<DataGridRow>() is null) return;
        if (DataContext is CategoriesViewModel vm && vm.EditSubcategoryCommand.CanExecute(null))
            vm.EditSubcategoryCommand.Execute(null);
    }

    private async Task<Category?> OpenCategoryEditorAsync(Category? existing)
    {
        // If the view isn't hosted in a Window, this returns null, the same result as a cancelled
        // edit.
        if (TopLevel.GetTopLevel(this) is not Window window) return null;
        var editor = new CategoryEditorWindow(new CategoryEditorViewModel(existing));
        return await editor.ShowDialog<Category?>(window);
    }

    private async Task<Subcategory?> OpenSubcategoryEditorAsync(int categoryId, Subcategory? existing)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return null;
        var editor = new SubcategoryEditorWindow(new SubcategoryEditorViewModel(categoryId, existing));
        return await editor.ShowDialog<Subcategory?>(window);
    }

    private async Task<bool> ConfirmAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return false;
        var dialog = new ConfirmDialog(message);
        // Closing without a result yields null, which counts as false, like an explicit false.
        return await dialog.ShowDialog<bool?>(window) == true;
    }
}
