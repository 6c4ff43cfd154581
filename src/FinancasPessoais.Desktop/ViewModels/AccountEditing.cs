/*
 * Creates or edits an account through an editor dialog supplied by the caller, then makes the
 * account's linked credit-facility and credit-card rows match the type chosen in the editor. Both
 * entry points follow the same order: build the editor view model, await the dialog callback, save
 * the account, then sync the linked rows. If the dialog returns false, or the account to edit is
 * not found, the call returns false and nothing is written.
 */
using System;
using System.Threading.Tasks;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Operações sobre uma conta que partilham o orquestrador do dialogo de
/// edição: gravar Account + CreditFacility/CreditCard.
/// </summary>
internal static class AccountEditing
{
    public static async Task<bool> CreateAsync(
        IAccountRepository accountRepo,
        ICreditFacilityRepository creditRepo,
        ICreditCardRepository cardRepo,
        Func<AccountEditorViewModel, Task<bool>> openEditor)
    {
        var editorVm = new AccountEditorViewModel();
        if (!await openEditor(editorVm)) return false;

        // The account returned by AddAsync is passed on, so the sync step looks up linked rows by
        // the Id of that returned instance.
        var account = await accountRepo.AddAsync(editorVm.ApplyToModel());
        await SyncFacilityAsync(account, editorVm, creditRepo, cardRepo);
        return true;
    }

    public static async Task<bool> EditAsync(
        int accountId,
        IAccountRepository accountRepo,
        ICreditFacilityRepository creditRepo,
        ICreditCardRepository cardRepo,
        Func<AccountEditorViewModel, Task<bool>> openEditor)
    {
        var existing = await accountRepo.GetByIdAsync(accountId);
        if (existing is null) return false;

        var facility = await creditRepo.GetByAccountIdAsync(existing.Id);
        var card = await cardRepo.GetByAccountIdAsync(existing.Id);
        // The stored facility and card, either of which may be null, are handed to the editor so
        // it opens with the current credit data.
        var editorVm = new AccountEditorViewModel(existing, facility, card);
        if (!await openEditor(editorVm)) return false;

        var account = editorVm.ApplyToModel();
        await accountRepo.UpdateAsync(account);
        await SyncFacilityAsync(account, editorVm, creditRepo, cardRepo);
        return true;
    }

    // ─── Crédito amortizado e Cartão de Crédito ──────
    // Regra: tipo define qual tabela associada à conta existe. Trocas do tipo
    // removem a outra entrada.
    public static async Task SyncFacilityAsync(
        Account account,
        AccountEditorViewModel editorVm,
        ICreditFacilityRepository creditRepo,
        ICreditCardRepository cardRepo)
    {
        // The current linked rows are read again from the repositories, so the add, update or
        // delete choice reflects what is stored now rather than what the editor holds.
        var facility = await creditRepo.GetByAccountIdAsync(account.Id);
        var card = await cardRepo.GetByAccountIdAsync(account.Id);

        // IsCreditoAmortizado is tested first, so if both flags were true only the facility branch
        // would run.
        if (editorVm.IsCreditoAmortizado)
        {
            var nova = editorVm.BuildFacility();
            nova.AccountId = account.Id;
            if (facility is null) await creditRepo.AddAsync(nova);
            else await creditRepo.UpdateAsync(nova);
            // When an account switches to amortized credit, any card row is removed, so after a
            // sync at most one of the two linked rows exists.
            if (card is not null) await cardRepo.DeleteAsync(card.Id);
        }
        else if (editorVm.IsCartao)
        {
            var novo = editorVm.BuildCard();
            novo.AccountId = account.Id;
            if (card is null) await cardRepo.AddAsync(novo);
            else await cardRepo.UpdateAsync(novo);
            if (facility is not null) await creditRepo.DeleteAsync(facility.Id);
        }
        else
        {
            // When the type is neither amortized credit nor card, both linked rows are deleted if
            // present.
            if (facility is not null) await creditRepo.DeleteAsync(facility.Id);
            if (card is not null) await cardRepo.DeleteAsync(card.Id);
        }
    }
}
