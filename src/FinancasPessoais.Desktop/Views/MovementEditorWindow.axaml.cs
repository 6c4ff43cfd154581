/*
 * Lets the user add or edit a movement in a modal window. The constructor gives the view model
 * callbacks for picking an attachment file, opening the split editor as a child dialog and
 * creating a category, then starts loading once the window opens. Save closes the window with the
 * movement and its splits, while cancel closes it with null.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Desktop.ViewModels;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Form para adicionar/editar um movimento. Resposta enviada ao caller
/// via Close(MovementEditorResult).
/// </summary>
public partial class MovementEditorWindow : Window
{
    public MovementEditorWindow()
    {
        InitializeComponent();
    }

    public MovementEditorWindow(MovementEditorViewModel vm) : this()
    {
        DataContext = vm;
        vm.PickAttachmentAsync = PickAttachmentAsync;
        vm.OpenSplitEditorAsync = OpenSplitEditorAsync;
        vm.OpenNewCategoryAsync = (TipoMovimento tipo) => QuickCategoryFlow.RunAsync(this, tipo);
        // Loading waits for the Opened event, so it runs once the window is shown rather than
        // during construction.
        Opened += async (_, _) => await vm.LoadAsync();
    }

    private async Task<SplitEditorResult> OpenSplitEditorAsync(SplitEditorViewModel splitVm)
    {
        var dlg = new SplitEditorWindow(splitVm);
        return await dlg.ShowDialog<SplitEditorResult>(this);
    }

    private async Task<string?> PickAttachmentAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Without a top level no picker can be shown, so the caller gets null, the same as a
        // cancel.
        if (topLevel is null) return null;

        var picked = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Escolher anexo",
            AllowMultiple = false,
            FileTypeFilter = new []
            {
                new FilePickerFileType("Imagens")               { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.bmp" } },
                new FilePickerFileType("PDF")                   { Patterns = new[] { "*.pdf" } },
                new FilePickerFileType("Todos os ficheiros")    { Patterns = new[] { "*.*" }   }
            }
        });

        // A cancelled picker gives an empty list; otherwise the path of the single chosen file is
        // returned.
        if (picked.Count == 0) return null;
        return picked[0].Path.LocalPath;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // An invalid form leaves the window open and changes nothing.
        if (DataContext is not MovementEditorViewModel vm || !vm.IsValid) return;

        var (movement, splits) = vm.ApplyToModel();
        Close(new MovementEditorResult(movement, splits));
    }

    /// <summary>
    /// A null result tells the caller that nothing was saved.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e) => Close(null);
}
