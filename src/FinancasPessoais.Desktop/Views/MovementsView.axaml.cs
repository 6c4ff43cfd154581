/*
 * Handles the Movements screen's row buttons, toolbar actions and the dialog callbacks its view
 * model calls. When a MovementsViewModel becomes the DataContext, this view hands it delegates
 * that open editor, confirmation and alert windows, so the view model can await a user's answer.
 * Toolbar handlers run the CSV/PDF export, the import template, the import flow, card purchases,
 * cashback, card payments and new transfers. They get services and repositories from
 * Program.Services each time they run. Every dialog needs the hosting Window: without one,
 * handlers return early and callbacks return null or false.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop.Views;

public partial class MovementsView : UserControl
{
    public MovementsView()
    {
        InitializeComponent();
        // Hooking the event, rather than reading DataContext once here, means a view model
        // assigned after construction still gets the dialog callbacks.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Assigns this view's dialog methods to the view model's delegate properties, so the view
    /// model can request an editor or a confirmation and await the result. Any other DataContext
    /// type is ignored, and nothing here clears delegates already given to an earlier view model.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MovementsViewModel vm)
        {
            vm.OpenEditorAsync = OpenEditorAsync;
            vm.OpenTransferEditorAsync = OpenTransferEditorAsync;
            vm.OpenPurchaseEditorAsync = OpenPurchaseEditorAsync;
            vm.OpenCashbackEditorAsync = OpenCashbackEditorAsync;
            vm.ConfirmAsync = ConfirmAsync;
            vm.AlertAsync = AlertAsync;
        }
    }

    // Duplo-clique numa linha do ecrã de Movimentos abre a edição (mesmo resultado do botão "Editar").
    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Só editamos quando o duplo-clique foi genuinamente sobre uma linha da lista.
        if (e.Source is not Control source || source.FindAncestorOfType<DataGridRow>() is null)
        {
            return;
        }
        // Runs the same EditCommand as the Edit button, on whatever the view model currently has
        // as Selected. CanExecute is checked first, so a double-click while editing isn't allowed
        // does nothing.
        if (DataContext is MovementsViewModel vm && vm.EditCommand.CanExecute(null))
        {
            vm.EditCommand.Execute(null);
        }
    }

    /// <summary>
    /// SelectRow first points Selected at the button's own row, so the command acts on that row and
    /// not on the grid's earlier selection.
    /// </summary>
    private void OnRowEdit(object? sender, RoutedEventArgs e)
    {
        var vm = SelectRow(sender);
        if (vm is null)
        {
            return;
        }
        if (vm.EditCommand.CanExecute(null))
        {
            vm.EditCommand.Execute(null);
        }
    }

    /// <summary>
    /// Same pattern as OnRowEdit, but with DeleteCommand. The button's row becomes Selected even
    /// when CanExecute then returns false.
    /// </summary>
    private void OnRowDelete(object? sender, RoutedEventArgs e)
    {
        var vm = SelectRow(sender);
        if (vm is null)
        {
            return;
        }
        if (vm.DeleteCommand.CanExecute(null))
        {
            vm.DeleteCommand.Execute(null);
        }
    }

    // Selecciona a linha do botão e devolve a ViewModel com Selected a apontar para ela.
    private MovementsViewModel? SelectRow(object? sender)
    {
        // Inside a row template the button's DataContext is that row's Movement. A sender that
        // isn't a Control, or whose DataContext isn't a Movement, yields null, and the caller
        // returns.
        var movimento = sender is Control c ? c.DataContext as Core.Models.Movement : null;
        if (movimento is null || DataContext is not MovementsViewModel vm)
        {
            return null;
        }
        // Selected must be set before the caller runs the command; in the other order the command
        // would act on the previous selection.
        vm.Selected = movimento;
        return vm;
    }

    /// <summary>
    /// CSV export: asks for a path, gives the currently listed movements to the import/export
    /// service, and builds the user message from the returned ExportReport.
    /// </summary>
    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        var vm = DataContext as MovementsViewModel;
        if (vm is null)
        {
            return;
        }

        // The suggested file name carries today's date in yyyy-MM-dd form. A null path means the
        // picker was cancelled, and nothing else happens.
        var path = await ReportFilePicker.PickSaveAsync(owner, $"movimentos-{DateTime.Today:yyyy-MM-dd}.csv", "csv");
        if (path is null)
        {
            return;
        }

        // Exporta da lista já filtrada pelo ecrã — mesmos movimentos que o PDF, em CSV para análise no Excel.
        var svc = Program.Services.GetRequiredService<IImportExportService>();
        // ToList takes a fixed copy of the on-screen list before the await, so the export works on
        // the rows as they were when the user clicked.
        var movements = vm.Movements.ToList();
        ExportReport report;
        try
        {
            // A failure from the service is shown as an alert with the exception text. The handler
            // then stops, so no success message follows.
            report = await svc.ExportMovementsAsync(path, movements);
        }
        catch (Exception ex)
        {
            await AlertAsync("Falha na exportação: " + ex.Message);
            return;
        }

        // Zero exported gets its own wording. For example, Exported 12 with
        // MovimentosComMultiplosSplits 3 gives "12 movimentos exportados." followed by the
        // multi-split note on a second line.
        var msg = report.Exported == 0
            ? "Nenhum movimento para exportar com os filtros atuais."
            : $"{report.Exported} movimentos exportados.";
        // Movimentos com vários splits são gravados como "(múltiplos splits)" — avisamos que a categorização exacta se perde.
        if (report.Exported > 0 && report.MovimentosComMultiplosSplits > 0)
        {
            msg += $"\n{report.MovimentosComMultiplosSplits} com vários splits foram exportados como \"(múltiplos splits)\" — a categorização exacta perde-se na exportação.";
        }
        await AlertAsync(msg);
    }

    /// <summary>
    /// PDF export builds a ReportTable from the same filtered list and writes it with
    /// ReportExporter inside the try. Cancelling the picker exits silently.
    /// </summary>
    private async void OnExportPdf(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner || DataContext is not MovementsViewModel vm)
        {
            return;
        }

        var path = await ReportFilePicker.PickSaveAsync(owner, $"movimentos-{DateTime.Today:yyyy-MM-dd}.pdf", "pdf");
        if (path is null)
        {
            return;
        }

        // A lista tal como está no ecrã, com os filtros aplicados.
        var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-PT");
        // The subtitle joins the month, account and type filter labels; a null filter leaves an
        // empty slot between the separators. Each movement becomes six strings, with amounts in
        // pt-PT N2 (12.5 becomes "12,50") and an empty cell for a missing account or
        // SaldoAcumulado. Columns, each row and ColumnWidths line up by position, and
        // NumericColumns 4 and 5 are the zero-based indexes of Valor and Saldo. Adding a column
        // means changing all of these together.
        var table = new ReportTable
        {
            Title = "Movimentos",
            Subtitle = $"{vm.SelectedMes?.Display} · {vm.SelectedConta?.Display} · {vm.SelectedTipo?.Display}",
            Columns = ["Data", "Conta", "Tipo", "Descrição", "Valor", "Saldo"],
            Rows = vm.Movements.Select(m => (IReadOnlyList<string>)
            [
                m.Data.ToString("dd/MM/yyyy"), m.Account?.Nome ?? string.Empty, m.TipoDisplay, m.Descricao,
                m.Valor.ToString("N2", pt), m.SaldoAcumulado?.ToString("N2", pt) ?? string.Empty,
            ]).ToList(),
            NumericColumns = [4, 5],
            ColumnWidths = [1f, 1.5f, 1f, 3f, 1f, 1f],
        };
        try
        {
            ReportExporter.ExportPdf(table, path);
        }
        catch (Exception ex)
        {
            await AlertAsync("Falha na exportação: " + ex.Message);
            return;
        }
        // The count is the number of rows built above, not a figure returned by the exporter.
        await AlertAsync($"{table.Rows.Count} movimentos exportados para PDF.");
    }

    /// <summary>
    /// Saves an Excel import template to a path chosen through the storage provider's save picker.
    /// A null file means the user cancelled.
    /// </summary>
    private async void OnTemplate(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // Guardar a folha modelo — o ficheiro traz os cabeçalhos da importação, mais a folha "Instruções" com o que pôr em cada coluna e a folha "Categorias" com as categorias da base.
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Guardar modelo de importação",
            SuggestedFileName = "modelo-movimentos.xlsx",
            DefaultExtension = "xlsx",
            FileTypeChoices = [new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] }],
        });
        if (file is null)
        {
            return;
        }

        // O modelo recebe o nome da conta selecionada no filtro, quando há uma.
        var conta = (DataContext as MovementsViewModel)?.SelectedConta;
        // An account whose Id is null passes no name to the service, so the template carries no
        // account. Any other selected account passes its Display text.
        var contaNome = conta?.Id is null ? null : conta.Display;
        var svc = Program.Services.GetRequiredService<IImportExportService>();
        try
        {
            // LocalPath turns the picker's URI into a file-system path for the service.
            await svc.WriteImportTemplateAsync(file.Path.LocalPath, contaNome);
        }
        catch (Exception ex)
        {
            await AlertAsync("Falha ao gravar o modelo: " + ex.Message);
            return;
        }

        await AlertAsync("Modelo gravado. Preencha a folha \"Movimentos\".\n\nO ficheiro traz uma folha \"Instruções\" com o que pôr em cada coluna, e uma folha \"Categorias\" com as categorias existentes, prontas a copiar.");
    }

    /// <summary>
    /// Import runs in this order: pick a file, preview it, check there is a target account,
    /// confirm, import, show the report, then call the view model's LoadAsync. Every step that
    /// fails or is declined returns before the import.
    /// </summary>
    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // AllowMultiple is false, so only files[0] is used; an empty list means the picker was
        // cancelled.
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar movimentos (Excel ou CSV)",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Excel ou CSV") { Patterns = ["*.xlsx", "*.csv"] },
                new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] },
                new FilePickerFileType("CSV") { Patterns = ["*.csv"] },
            ],
        });
        if (files.Count == 0)
        {
            return;
        }

        var path = files[0].Path.LocalPath;
        var svc = Program.Services.GetRequiredService<IImportExportService>();
        // The filter's account is read once here. It serves both the missing-account check and,
        // through its Id, the import target.
        var conta = (DataContext as MovementsViewModel)?.SelectedConta;

        // Lê o ficheiro antes de perguntar o que fazer com ele: o resultado alimenta tanto a escolha da conta como a confirmação.
        ImportPreview preview;
        try
        {
            preview = await svc.PreviewImportAsync(path);
        }
        catch (Exception ex)
        {
            await AlertAsync("Falha ao ler o ficheiro: " + ex.Message);
            return;
        }

        // Sem coluna de conta no ficheiro nem conta no filtro, não há onde pôr os movimentos — paramos aqui e dizemos o que fazer.
        if (!preview.TemColunaConta && conta?.Id is null)
        {
            await AlertAsync("Escolha primeiro a conta para onde quer importar os movimentos.\n\nEste ficheiro não indica a conta de cada movimento, por isso todos entram na conta que estiver selecionada no filtro.");
            return;
        }

        // Confirma antes de importar.
        if (preview.Linhas == 0)
        {
            // A file with zero rows stops here, after the account check. So a file with no account
            // column and no rows, under a filter with no account, gets the account message
            // instead.
            await AlertAsync("O ficheiro não tem movimentos para importar.");
            return;
        }
        // Singular or plural for the question: 1 gives "1 movimento", and 5 gives "5 movimentos".
        var palavraMovimento = preview.Linhas == 1 ? "movimento" : "movimentos";
        // The null-forgiving conta! is only reached when the file has no account column. In that
        // case the check above has already returned if conta?.Id was null.
        var pergunta = preview.TemColunaConta
            ? $"Vai importar {preview.Linhas} {palavraMovimento}. As contas vêm do próprio ficheiro. Continuar?"
            : $"Vai importar {preview.Linhas} {palavraMovimento} para a conta \"{conta!.Display}\". Continuar?";
        if (!await ConfirmAsync(pergunta))
        {
            return;
        }

        ImportReport report;
        try
        {
            // The filter's account Id is passed even when the file names its own accounts, and it
            // may be null. How the two combine is decided by the service.
            report = await svc.ImportMovementsAsync(path, conta?.Id);
        }
        catch (Exception ex)
        {
            await AlertAsync("Falha na importação: " + ex.Message);
            return;
        }

        // The report dialog is awaited first, so LoadAsync runs only after the user closes it.
        await new ImportReportDialog(report).ShowDialog(owner);
        if (DataContext is MovementsViewModel vm) { await vm.LoadAsync(); }
    }

    /// <summary>
    /// Registers a credit-card purchase on the card whose account is selected in the filter. A null
    /// account Id returns silently through the int pattern.
    /// </summary>
    private async void OnRegisterCardPurchase(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        // Só faz sentido com uma conta de cartão de crédito selecionada no filtro do ecrã.
        if ((DataContext as MovementsViewModel)?.SelectedConta?.Id is not int accountId)
        {
            return;
        }

        var creditSvc = Program.Services.GetRequiredService<ICreditCardService>();
        var cards = await creditSvc.GetCardsAsync();
        // The card is matched by its AccountId. If no configured card uses this account, the user
        // is told to edit the account.
        var card = cards.FirstOrDefault(c => c.Card.AccountId == accountId);
        if (card is null)
        {
            await AlertAsync("Este cartão ainda não está configurado. Edite a conta para definir o cartão de crédito.");
            return;
        }

        var subRepo = Program.Services.GetRequiredService<ISubcategoryRepository>();
        // Options are taken for TipoMovimento.Saida, the same list the purchase editor uses.
        var opcoes = await subRepo.GetOptionsForMovementTypeAsync(TipoMovimento.Saida);
        var designacaoRepo = Program.Services.GetRequiredService<IDesignacaoRepository>();
        var designacoes = await designacaoRepo.GetAllNamesAsync();
        var contaRepo = Program.Services.GetRequiredService<IAccountRepository>();
        // The dialog's account list drops inactive accounts, credit-card accounts and the card's
        // own account.
        var contas = (await contaRepo.GetAllAsync()).Where(a => a.Ativa && a.Tipo != TipoConta.CartaoCredito && a.Id != card.Card.AccountId).ToList();

        var dialog = new RegisterPurchaseDialog(new RegisterPurchaseViewModel(card, opcoes, contas, designacoes));
        // A null result means the dialog was cancelled, and nothing is saved.
        var input = await dialog.ShowDialog<PurchaseInput?>(owner);
        if (input is null) { return; }

        var movementRepo = Program.Services.GetRequiredService<IMovementRepository>();
        // The movement is created with Tipo CompraCartao on the card's account. Its splits from
        // the dialog go to AddAsync alongside it rather than on the object.
        var movement = new Core.Models.Movement
        {
            AccountId = card.Card.AccountId,
            Tipo = TipoMovimento.CompraCartao,
            Data = input.Data,
            Valor = input.Valor,
            Descricao = input.Descricao,
        };
        await movementRepo.AddAsync(movement, input.Splits);
        // Called after the movement is stored, with the same repository whose GetAllNamesAsync
        // supplies the description names to these dialogs.
        await designacaoRepo.EnsureExistsAsync(input.Descricao);
        if (DataContext is MovementsViewModel vm) { await vm.LoadAsync(); }
    }

    // Editar compra a cartão — reusa o RegisterPurchaseViewModel com os splits originais, para o utilizador ver e poder mudar o montante/subcategoria.
    private async Task<PurchaseInput?> OpenPurchaseEditorAsync(Core.Models.Movement existing)
    {
        // Reached through the view model's OpenPurchaseEditorAsync delegate. It returns null when
        // there is no window, when the card isn't configured (after an alert), or when the dialog
        // is cancelled, and these cases look the same to the caller.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return null;
        }
        var creditSvc = Program.Services.GetRequiredService<ICreditCardService>();
        var cards = await creditSvc.GetCardsAsync();
        var card = cards.FirstOrDefault(c => c.Card.AccountId == existing.AccountId);
        if (card is null)
        {
            await AlertAsync("Este cartão ainda não está configurado. Edite a conta para definir o cartão de crédito.");
            return null;
        }

        var subRepo = Program.Services.GetRequiredService<ISubcategoryRepository>();
        var opcoes = await subRepo.GetOptionsForMovementTypeAsync(TipoMovimento.Saida);
        // The stored splits are turned into MovementSplitInput so the dialog opens with the
        // current amounts, subcategories and transfer targets.
        var splitsExisting = existing.Splits.Select(s => new MovementSplitInput(s.SubcategoryId, s.Valor, s.TransferToAccountId)).ToList();
        var designacaoRepo = Program.Services.GetRequiredService<IDesignacaoRepository>();
        var designacoes = await designacaoRepo.GetAllNamesAsync();
        var contaRepo = Program.Services.GetRequiredService<IAccountRepository>();
        var todasContas = await contaRepo.GetAllAsync();
        // Unlike registration, an inactive account stays in the list when an existing split
        // transfers to it, so the purchase can still show that account. For example, if inactive
        // account 7 is referenced by a split it is kept, while an unreferenced inactive account 9
        // is dropped.
        var refsEmSplits = splitsExisting.Where(s => s.TransferToAccountId is int).Select(s => s.TransferToAccountId!.Value).ToHashSet();
        var contas = todasContas.Where(a => a.Id != card.Card.AccountId && a.Tipo != TipoConta.CartaoCredito && (a.Ativa || refsEmSplits.Contains(a.Id))).ToList();

        var dialog = new RegisterPurchaseDialog(new RegisterPurchaseViewModel(card, opcoes, contas, designacoes, existing, splitsExisting));
        return await dialog.ShowDialog<PurchaseInput?>(owner);
    }

    /// <summary>
    /// Registers or schedules a cashback on the card selected in the filter. It uses the same card
    /// lookup and alert as the purchase flow, with Reembolso subcategories.
    /// </summary>
    private async void OnRegisterCardCashback(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if ((DataContext as MovementsViewModel)?.SelectedConta?.Id is not int accountId)
        {
            return;
        }

        var creditSvc = Program.Services.GetRequiredService<ICreditCardService>();
        var cards = await creditSvc.GetCardsAsync();
        var card = cards.FirstOrDefault(c => c.Card.AccountId == accountId);
        if (card is null)
        {
            await AlertAsync("Este cartão ainda não está configurado. Edite a conta para definir o cartão de crédito.");
            return;
        }

        var subRepo = Program.Services.GetRequiredService<ISubcategoryRepository>();
        var opcoes = await subRepo.GetOptionsForMovementTypeAsync(TipoMovimento.Reembolso);
        var designacaoRepo = Program.Services.GetRequiredService<IDesignacaoRepository>();
        var designacoes = await designacaoRepo.GetAllNamesAsync();

        var dialog = new CardCashbackDialog(new CardCashbackViewModel(card, opcoes, designacoes));
        var choice = await dialog.ShowDialog<CardCashbackChoice?>(owner);
        if (choice is null) { return; }

        var service = Program.Services.GetRequiredService<ICreditCardCashbackService>();
        try
        {
            // Agendar picks ScheduleAsync, followed by a message with the chosen date. Otherwise
            // RegisterAsync runs with no success message.
            if (choice.Agendar)
            {
                await service.ScheduleAsync(card.Card.Id, choice.Valor, choice.Data, choice.Descricao, choice.SubcategoryId);
                await AlertAsync($"Reembolso agendado para {choice.Data:dd/MM/yyyy}. Confirma-o na Agenda nesse dia.");
            }
            else
            {
                await service.RegisterAsync(card.Card.Id, choice.Valor, choice.Data, choice.Descricao, choice.SubcategoryId);
            }
            // Only reached when the service call succeeded, because an exception jumps to the
            // catch.
            await designacaoRepo.EnsureExistsAsync(choice.Descricao);
        }
        catch (Exception ex)
        {
            // The service's exception text is shown as-is. LoadAsync below still runs after a
            // failure.
            await AlertAsync(ex.Message);
        }
        if (DataContext is MovementsViewModel vm) { await vm.LoadAsync(); }
    }

    /// <summary>
    /// Cashback editor callback. A missing card isn't an error here: the name falls back from the
    /// card's ContaNome to the movement's account name, and then to an empty string.
    /// </summary>
    private async Task<CardCashbackChoice?> OpenCashbackEditorAsync(Core.Models.Movement existing)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return null;
        }
        var creditSvc = Program.Services.GetRequiredService<ICreditCardService>();
        var cards = await creditSvc.GetCardsAsync();
        var card = cards.FirstOrDefault(c => c.Card.AccountId == existing.AccountId);
        var cartaoNome = card?.ContaNome ?? existing.Account?.Nome ?? string.Empty;

        var subRepo = Program.Services.GetRequiredService<ISubcategoryRepository>();
        var opcoes = await subRepo.GetOptionsForMovementTypeAsync(TipoMovimento.Reembolso);
        var designacaoRepo = Program.Services.GetRequiredService<IDesignacaoRepository>();
        var designacoes = await designacaoRepo.GetAllNamesAsync();
        // The first non-transfer split pre-selects the subcategory; it is null when every split is
        // a transfer or there are no splits.
        var subcategoriaId = existing.Splits.FirstOrDefault(s => !s.IsTransfer)?.SubcategoryId;
        var dialog = new CardCashbackDialog(new CardCashbackViewModel(cartaoNome, opcoes, designacoes, existing.Valor, existing.Data, existing.Descricao, subcategoriaId));
        return await dialog.ShowDialog<CardCashbackChoice?>(owner);
    }

    /// <summary>
    /// Schedules, and doesn't register, a card payment from a chosen debit account. The card lookup
    /// works as in the purchase flow.
    /// </summary>
    private async void OnRegisterCardPayment(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if ((DataContext as MovementsViewModel)?.SelectedConta?.Id is not int accountId)
        {
            return;
        }

        var creditSvc = Program.Services.GetRequiredService<ICreditCardService>();
        var cards = await creditSvc.GetCardsAsync();
        var card = cards.FirstOrDefault(c => c.Card.AccountId == accountId);
        if (card is null)
        {
            await AlertAsync("Este cartão ainda não está configurado. Edite a conta para definir o cartão de crédito.");
            return;
        }

        var accountRepo = Program.Services.GetRequiredService<IAccountRepository>();
        var todasContas = await accountRepo.GetAllAsync();
        // Conta para debitar — exclui passivos (dívida não se debita de dívida), cartões e contas inativas.
        var contas = todasContas.Where(a => !a.Tipo.EhPassivo() && a.Tipo != TipoConta.CartaoCredito && a.Ativa).ToList();
        // With no eligible debit account the dialog would have nothing to offer, so the user is
        // told to create or activate one.
        if (contas.Count == 0)
        {
            await AlertAsync("Não há nenhuma conta para pagar. Crie/ative uma conta primeiro.");
            return;
        }

        var designacaoRepo = Program.Services.GetRequiredService<IDesignacaoRepository>();
        var designacoes = await designacaoRepo.GetAllNamesAsync();
        var dialog = new CardPaymentDialog(new CardPaymentViewModel(card, contas, designacoes));
        var choice = await dialog.ShowDialog<CardPaymentChoice?>(owner);
        if (choice is null) { return; }

        var svc = Program.Services.GetRequiredService<ICreditCardPaymentService>();
        try
        {
            // The payment is only scheduled. The description is recorded only if scheduling
            // succeeded, and LoadAsync runs either way.
            await svc.SchedulePaymentAsync(card.Card.Id, choice.BankAccountId, choice.Valor, choice.Data, choice.Descricao);
            await designacaoRepo.EnsureExistsAsync(choice.Descricao);
            // Feedback com a data exata do agendamento.
            await AlertAsync($"Pagamento agendado para {choice.Data:dd/MM/yyyy}. Confirma-o na Agenda nesse dia.");
        }
        catch (Exception ex)
        {
            await AlertAsync(ex.Message);
        }
        if (DataContext is MovementsViewModel vm) { await vm.LoadAsync(); }
    }

    /// <summary>
    /// Transfer editor callback. The view model builds the editor's view model, and this method
    /// only hosts it and returns the TransferRequest, or null on cancel.
    /// </summary>
    private async Task<TransferRequest?> OpenTransferEditorAsync(TransferEditorViewModel editorVm)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return null;
        }
        var window = new TransferEditorWindow(editorVm);
        return await window.ShowDialog<TransferRequest?>(owner);
    }

    /// <summary>
    /// Unpacks MovementEditorResult into the tuple the view model expects. A missing window or a
    /// cancelled dialog both give null.
    /// </summary>
    private async Task<(Core.Models.Movement, IReadOnlyList<MovementSplitInput>)?> OpenEditorAsync(MovementEditorViewModel editorVm)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return null;
        }
        var window = new MovementEditorWindow(editorVm);
        var result = await window.ShowDialog<MovementEditorResult?>(owner);
        return result is null ? null : (result.Movement, result.Splits);
    }

    /// <summary>
    /// Without a hosting window this returns false, so callers treat it as the user declining.
    /// </summary>
    private async Task<bool> ConfirmAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return false;
        }
        return await new ConfirmDialog(message).ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Without a hosting window the message is dropped and the returned task completes at once.
    /// </summary>
    private async Task AlertAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        await new AlertDialog(message).ShowDialog<object?>(owner);
    }

    /// <summary>
    /// Creates a transfer between two active accounts, entered through the transfer editor window.
    /// </summary>
    private async void OnNewTransfer(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var accountRepo = Program.Services.GetRequiredService<IAccountRepository>();
        var transferRepo = Program.Services.GetRequiredService<ITransferRepository>();

        var contas = (await accountRepo.GetAllAsync()).Where(c => c.Ativa).ToList();
        // A transfer needs a distinct origin and destination, so at least two active accounts are
        // required.
        if (contas.Count < 2)
        {
            await AlertAsync("Precisa de ter pelo menos 2 contas ativas para registar uma transferência.");
            return;
        }

        // The filter's account, if any, is offered as the default origin; null leaves the choice
        // to the editor's view model.
        var defaultOrigemId = (DataContext as MovementsViewModel)?.SelectedConta?.Id;

        var dialog = new TransferEditorWindow(new TransferEditorViewModel(contas, defaultOrigemId));
        var result = await dialog.ShowDialog<TransferRequest?>(owner);
        if (result is null)
        {
            return;
        }

        // Saves through the transfer repository using the request's fields, then the view model's
        // LoadAsync runs.
        await transferRepo.CreateAsync(result.ContaOrigemId, result.ContaDestinoId, result.Valor, result.Data, result.Descricao, result.Notas);
        if (this.DataContext is MovementsViewModel vm) { await vm.LoadAsync(); }
    }
}
