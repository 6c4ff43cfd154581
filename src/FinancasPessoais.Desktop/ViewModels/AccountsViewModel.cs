/*
 * Keeps the list of accounts and drives creating, editing and deleting them. Creating and editing
 * go through AccountEditing with the editor callback that the view supplies. Deleting asks first
 * through an optional confirmation callback, and every action ends by reloading the whole list
 * from the repository.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>CRUD de contas — bancárias, carteira, aplicações e cartões. Folha Contas.</summary>
public partial class AccountsViewModel : ObservableObject
{
    private readonly IAccountRepository _repo;
    private readonly ICreditFacilityRepository _creditRepo;
    private readonly ICreditCardRepository _cardRepo;

    public ObservableCollection<Account> Accounts { get; } = new();

    /// <summary>
    /// The edit and delete commands are re-evaluated on each selection change, so they are enabled
    /// only while an account is selected.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditCommand)), NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private Account? _selected;

    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// The view sets this to show the editor. While it is null, the new and edit commands do
    /// nothing.
    /// </summary>
    public Func<AccountEditorViewModel, Task<bool>>? OpenEditorAsync { get; set; }

    /// <summary>Confirmação antes de eliminar (ver <see cref="CategoriesViewModel.ConfirmAsync"/>).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    public AccountsViewModel(IAccountRepository repo, ICreditFacilityRepository creditRepo, ICreditCardRepository cardRepo)
    {
        _repo = repo;
        _creditRepo = creditRepo;
        _cardRepo = cardRepo;
    }

    public async Task LoadAsync()
    {
        // The list is cleared and refilled rather than patched, so added, changed or removed
        // accounts all show up. IsBusy is reset in the finally block even if loading fails.
        IsBusy = true;
        try
        {
            Accounts.Clear();
            foreach (var a in await _repo.GetAllAsync()) Accounts.Add(a);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        if (OpenEditorAsync is null) return;
        await AccountEditing.CreateAsync(_repo, _creditRepo, _cardRepo, OpenEditorAsync);
        // The list is reloaded whether or not the editor saved anything.
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditAsync()
    {
        if (Selected is null || OpenEditorAsync is null) return;
        await AccountEditing.EditAsync(Selected.Id, _repo, _creditRepo, _cardRepo, OpenEditorAsync);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        if (Selected is null) return;
        // When no confirmation callback is set, the account is deleted without asking.
        if (ConfirmAsync is not null && !await ConfirmAsync($"Eliminar a conta \"{Selected.Nome}\"?"))
            return;
        await _repo.DeleteAsync(Selected.Id);
        await LoadAsync();
    }

    private bool HasSelection => Selected is not null;
}
