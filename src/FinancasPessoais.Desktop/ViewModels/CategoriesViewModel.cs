/*
 * Keeps a list of categories and the subcategories of the selected category in step with two
 * repositories, and runs create, edit and delete commands through dialog delegates that the view
 * supplies. Selecting a category starts a subcategory load in the background. Category commands
 * reload the whole list through LoadAsync, which re-selects the earlier category by Id.
 * Subcategory commands reload only the subcategory list. A command whose editor delegate is null
 * returns without changes, but a null ConfirmAsync lets deletes go ahead without asking.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Gestão do catálogo de categorias e subcategorias (CRUD).
/// </summary>
public partial class CategoriesViewModel : ObservableObject
{
    private readonly ICategoryRepository _categoryRepo;
    private readonly ISubcategoryRepository _subcategoryRepo;

    /// <summary>Diálogo para criar/editar uma categoria.</summary>
    public Func<Category?, Task<Category?>>? OpenCategoryEditorAsync { get; set; }

    /// <summary>Diálogo para criar/editar uma subcategoria.</summary>
    public Func<int, Subcategory?, Task<Subcategory?>>? OpenSubcategoryEditorAsync { get; set; }

    /// <summary>Confirmação destrutiva (eliminar).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<Subcategory> Subcategories { get; } = new();

    /// <summary>
    /// A change re-evaluates whether the three category commands can run and refreshes the header,
    /// and OnSelectedCategoryChanged reloads the subcategories.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCategoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCategoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(NewSubcategoryCommand))]
    [NotifyPropertyChangedFor(nameof(SubcategoriesHeader))]
    private Category? _selectedCategory;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditSubcategoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSubcategoryCommand))]
    private Subcategory? _selectedSubcategory;

    [ObservableProperty]
    private bool _isBusy;

    public string SubcategoriesHeader => SelectedCategory is null ? "Subcategorias" : $"Subcategorias de \"{SelectedCategory.Nome}\"";

    public CategoriesViewModel(ICategoryRepository categoryRepo, ISubcategoryRepository subcategoryRepo)
    {
        _categoryRepo = categoryRepo;
        _subcategoryRepo = subcategoryRepo;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The Id is kept rather than the instance because the reloaded items may be different
            // objects. If the category is gone, FirstOrDefault returns null and the selection is
            // cleared.
            var selectedId = SelectedCategory?.Id;
            Categories.Clear();
            var items = await _categoryRepo.GetAllAsync();
            foreach (var c in items) Categories.Add(c);
            SelectedCategory = selectedId is null ? null : Categories.FirstOrDefault(c => c.Id == selectedId);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSubcategoriesAsync()
    {
        // The selection is captured before the await so that the check after it can tell whether
        // the user picked a different category meanwhile.
        var category = SelectedCategory;
        // The list is cleared before awaiting, so it stays empty while loading and whenever no
        // category is selected.
        Subcategories.Clear();
        if (category is null)
        {
            return;
        }

        var items = await _subcategoryRepo.GetByCategoryAsync(category.Id);
        // Outra categoria escolhida entretanto: a sua própria carga preenche a lista.
        if (category != SelectedCategory) return;
        foreach (var s in items) Subcategories.Add(s);
    }

    /// <summary>
    /// The setter does not wait for the load, so overlapping loads are sorted out by the
    /// stale-selection check in LoadSubcategoriesAsync.
    /// </summary>
    partial void OnSelectedCategoryChanged(Category? value) => _ = LoadSubcategoriesAsync();

    [RelayCommand]
    private async Task NewCategoryAsync()
    {
        if (OpenCategoryEditorAsync is null) return;
        var result = await OpenCategoryEditorAsync(null);
        if (result is null) return;

        await _categoryRepo.AddAsync(result);
        // Reloading keeps the current selection by Id, so the subcategory panel stays on the same
        // category.
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCategorySelection))]
    private async Task EditCategoryAsync()
    {
        if (SelectedCategory is null || OpenCategoryEditorAsync is null) return;
        // The editor gets the copy read back from the repository by Id, not the list item. If that
        // copy no longer exists, the command stops.
        var existing = await _categoryRepo.GetByIdAsync(SelectedCategory.Id);
        if (existing is null) return;

        var result = await OpenCategoryEditorAsync(existing);
        if (result is null) return;

        await _categoryRepo.UpdateAsync(result);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCategorySelection))]
    private async Task DeleteCategoryAsync()
    {
        if (SelectedCategory is null) return;
        // The prompt is shown only when a ConfirmAsync delegate is set. Declining it leaves the
        // data untouched.
        if (ConfirmAsync is not null && !await ConfirmAsync($"Eliminar a categoria \"{SelectedCategory.Nome}\" e todas as suas subcategorias?"))
        {
            return;
        }

        await _categoryRepo.DeleteAsync(SelectedCategory.Id);
        // Clearing the selection first means LoadAsync has no Id to restore, and the change
        // handler empties the subcategory list.
        SelectedCategory = null;
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCategorySelection))]
    private async Task NewSubcategoryAsync()
    {
        if (SelectedCategory is null || OpenSubcategoryEditorAsync is null) return;
        // The selected category's Id is passed as the parent for the new subcategory, and the
        // result is stored as returned.
        var result = await OpenSubcategoryEditorAsync(SelectedCategory.Id, null);
        if (result is null) return;

        await _subcategoryRepo.AddAsync(result);
        await LoadSubcategoriesAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSubcategorySelection))]
    private async Task EditSubcategoryAsync()
    {
        if (SelectedSubcategory is null || OpenSubcategoryEditorAsync is null) return;
        // Unlike EditCategoryAsync, this passes the list item itself and its own CategoryId, with
        // no read back from the repository.
        var result = await OpenSubcategoryEditorAsync(SelectedSubcategory.CategoryId, SelectedSubcategory);
        if (result is null) return;

        await _subcategoryRepo.UpdateAsync(result);
        await LoadSubcategoriesAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSubcategorySelection))]
    private async Task DeleteSubcategoryAsync()
    {
        if (SelectedSubcategory is null) return;
        if (ConfirmAsync is not null && !await ConfirmAsync($"Eliminar a subcategoria \"{SelectedSubcategory.Nome}\"?"))
        {
            return;
        }

        await _subcategoryRepo.DeleteAsync(SelectedSubcategory.Id);
        // With the selection cleared, the subcategory edit and delete commands are disabled until
        // another subcategory is chosen.
        SelectedSubcategory = null;
        await LoadSubcategoriesAsync();
    }

    /// <summary>
    /// These CanExecute checks are re-run by the NotifyCanExecuteChangedFor attributes on the
    /// selection fields.
    /// </summary>
    private bool HasCategorySelection => SelectedCategory is not null;
    private bool HasSubcategorySelection => SelectedSubcategory is not null;
}
