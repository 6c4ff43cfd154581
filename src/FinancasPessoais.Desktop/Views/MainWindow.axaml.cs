/*
 * Hosts every screen as a tab and loads a screen's data when its tab is shown. The constructor
 * takes the view models from Program.Services, sets each one as its view's DataContext and records
 * a loader per tab. The Opened and tab SelectionChanged handlers run the selected tab's loader,
 * then refresh the backup status and the alert badge; FinancasDbContext.DadosAlterados triggers
 * the same refresh on the UI thread. The File menu handlers switch the database through
 * IFileSessionService and then call AfterFileSwitchAsync. Closing is cancelled first and only
 * allowed once unsaved changes have been backed up or discarded.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Janela principal: um separador por ecrã (cada view recebe o seu view model do contentor e é
/// carregada quando é mostrada), os menus Ficheiro e Ajuda e a linha de estado (backup e alertas).
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Holds one loader per tab, built by Add. ShowCurrentAsync looks up the selected tab here, so
    /// a tab without an entry just skips loading.
    /// </summary>
    private readonly Dictionary<TabItem, Func<Task>> _loaders = new();
    /// <summary>
    /// Holds the once-only tabs that have already been initialised. AfterFileSwitchAsync clears it
    /// so those tabs initialise again for the new file.
    /// </summary>
    private readonly HashSet<TabItem> _carregados = new();
    private readonly IFileSessionService _session;
    private readonly BackupViewModel _backup;
    private readonly NotificationsViewModel _notifications;
    private readonly MovementsViewModel _movements;
    /// <summary>
    /// Holds the account id requested from the situação screen until the movements tab has reloaded
    /// and can select that account; it is then reset to null.
    /// </summary>
    private int? _contaPedida;
    /// <summary>
    /// Set only after the unsaved-changes check passes, so the Close() called from OnClosing is not
    /// cancelled a second time.
    /// </summary>
    private bool _podeFechar;

    public MainWindow()
    {
        InitializeComponent();
        // The window is created without constructor injection, so every dependency is resolved
        // from the global container.
        var s = Program.Services;
        _session = s.GetRequiredService<IFileSessionService>();
        _backup = s.GetRequiredService<BackupViewModel>();
        _notifications = s.GetRequiredService<NotificationsViewModel>();
        _movements = s.GetRequiredService<MovementsViewModel>();

        // The backup view model has no window of its own, so it gets its file picker and its alert
        // through these delegates, both owned by this window.
        _backup.PickSaveFileAsync = name => ReportFilePicker.PickSaveAsync(this, name, "fpbk");
        _backup.AlertAsync = AlertAsync;
        // Each binding sets its Source to the view model explicitly because the window itself has
        // no DataContext.
        BackupStatusText.Bind(TextBlock.TextProperty, new Binding(nameof(BackupViewModel.StatusText)) { Source = _backup });
        AlertsBadgeText.Bind(TextBlock.TextProperty, new Binding(nameof(NotificationsViewModel.BadgeText)) { Source = _notifications });

        var situacao = s.GetRequiredService<SituacaoAtualViewModel>();
        // Stores the account id before switching tabs: changing SelectedItem raises
        // SelectionChanged, which runs LoadMovementsAsync, and that method reads _contaPedida
        // after the reload.
        situacao.OpenAccountMovements = id =>
        {
            _contaPedida = id;
            Tabs.SelectedItem = MovimentosTab;
        };

        // Sempre que o separador é mostrado, os dados são relidos; os relatórios só preparam as listas uma vez.
        Add(InicioTab, AgendaView, s.GetRequiredService<AgendaViewModel>(), vm => vm.LoadAsync());
        Add(SituacaoTab, SituacaoView, situacao, vm => vm.LoadAsync());
        Add(MovimentosTab, MovementsView, _movements, LoadMovementsAsync);
        Add(ContasTab, AccountsView, s.GetRequiredService<AccountsViewModel>(), vm => vm.LoadAsync());
        Add(CategoriasTab, CategoriesView, s.GetRequiredService<CategoriesViewModel>(), vm => vm.LoadAsync());
        Add(OrcamentoTab, BudgetView, s.GetRequiredService<BudgetViewModel>(), vm => vm.LoadAsync());
        Add(CreditosTab, CreditsView, s.GetRequiredService<CreditsViewModel>(), vm => vm.LoadAsync());
        Add(CartoesTab, CardsView, s.GetRequiredService<CardsViewModel>(), vm => vm.LoadAsync());
        Add(DisponibilidadesTab, DisponibilidadesView, s.GetRequiredService<DisponibilidadesViewModel>(), vm => vm.LoadAsync());
        Add(FimDoMesTab, FimDoMesView, s.GetRequiredService<FimDoMesViewModel>(), vm => vm.LoadAsync());
        Add(HistoricoTab, HistoricoView, s.GetRequiredService<HistoricoViewModel>(), vm => vm.AtualizarAsync());
        Add(PatrimonioTab, PatrimonioView, s.GetRequiredService<PatrimonioViewModel>(), vm => vm.LoadAsync());
        // once: true means that after file switches are ignored, InitializeAsync runs only the
        // first time the tab is shown; later visits keep the lists the user already chose.
        Add(CategoryReportTab, CategoryReportView, s.GetRequiredService<CategoryReportViewModel>(), vm => vm.InitializeAsync(), once: true);
        Add(IncomeExpenseTab, IncomeExpenseView, s.GetRequiredService<IncomeExpenseReportViewModel>(), vm => vm.InitializeAsync(), once: true);
        Add(StatementTab, StatementView, s.GetRequiredService<AccountStatementReportViewModel>(), vm => vm.InitializeAsync(), once: true);
        // These report views only need their DataContext, so their loader does nothing; the call
        // still registers the tab and sets its view model.
        Add(CategoryMonthlyTab, CategoryMonthlyView, s.GetRequiredService<CategoryMonthlyReportViewModel>(), _ => Task.CompletedTask);
        Add(DesignationTab, DesignationView, s.GetRequiredService<DesignationReportViewModel>(), _ => Task.CompletedTask);

        // SelectionChanged is a routed event, so selection changes in a ComboBox or list inside a
        // tab also reach this handler; the Source check keeps those from reloading the whole tab.
        Tabs.SelectionChanged += async (_, e) =>
        {
            if (e.Source == Tabs) await ShowCurrentAsync();
        };
        // Loads the tab that is selected when the window first appears, because no
        // SelectionChanged fires for it.
        Opened += async (_, _) => await ShowCurrentAsync();
        // Cada gravação de dados muda o estado do ficheiro e pode mudar os alertas.
        FinancasDbContext.DadosAlterados += OnDadosAlterados;
        // DadosAlterados is static and keeps a reference to this window; unsubscribing on Closed
        // stops a closed window from receiving refreshes.
        Closed += (_, _) => FinancasDbContext.DadosAlterados -= OnDadosAlterados;
        Closing += OnClosing;
        UpdateTitle();
    }

    /// <summary>
    /// Assigns the view model straight away but defers loading into a closure over vm, so nothing
    /// is read from the database until the tab is first shown.
    /// </summary>
    private void Add<TVm>(TabItem tab, Control view, TVm vm, Func<TVm, Task> load, bool once = false)
    {
        view.DataContext = vm;
        _loaders[tab] = async () =>
        {
            // HashSet.Add returns false when the tab is already in the set, so a once-only loader
            // returns without calling load on any visit after the first.
            if (once && !_carregados.Add(tab)) return;
            await load(vm);
        };
    }

    /// <summary>
    /// Loader for the movements tab: reloads first, so ContasFiltro holds the current accounts,
    /// then applies any account requested from the situação screen.
    /// </summary>
    private async Task LoadMovementsAsync(MovementsViewModel vm)
    {
        await vm.LoadAsync();
        if (_contaPedida is { } id)
        {
            _contaPedida = null;
            // When the requested id is not among the filter accounts, the current selection is
            // kept.
            vm.SelectedConta = vm.ContasFiltro.FirstOrDefault(c => c.Id == id) ?? vm.SelectedConta;
        }
    }

    /// <summary>
    /// Used both when the window opens and on every tab change. Errors from the loader or from the
    /// status refresh are shown in an alert instead of escaping the event handler.
    /// </summary>
    private async Task ShowCurrentAsync()
    {
        try
        {
            if (Tabs.SelectedItem is TabItem tab && _loaders.TryGetValue(tab, out var load))
                await load();
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            await AlertAsync("Falha a carregar os dados: " + ex.Message);
        }
    }

    /// <summary>
    /// Post queues the refresh onto the UI thread whichever thread raises the event, because
    /// RefreshStatusAsync updates properties bound to the UI.
    /// </summary>
    private void OnDadosAlterados() => Dispatcher.UIThread.Post(async () => await RefreshStatusAsync());

    private async Task RefreshStatusAsync()
    {
        // Backup status first, then alerts; both are awaited, so the second starts only after the
        // first finishes.
        await _backup.RefreshStatusAsync();
        await _notifications.RefreshAsync();
    }

    /// <summary>
    /// Only the file name is shown; for example, a session path ending in "casa.db" gives the title
    /// "Finanças Pessoais — casa.db".
    /// </summary>
    private void UpdateTitle() => Title = $"Finanças Pessoais — {Path.GetFileName(_session.CurrentPath)}";

    /// <summary>Depois de mudar de ficheiro: todos os ecrãs voltam a ler os dados.</summary>
    private async Task AfterFileSwitchAsync()
    {
        // Clearing this first makes the report tabs run InitializeAsync again, against the new
        // file, the next time they are shown.
        _carregados.Clear();
        UpdateTitle();
        await ShowCurrentAsync();
    }

    private async void OnNewFileClick(object? sender, RoutedEventArgs e)
    {
        // A cancelled picker returns null or empty, and nothing changes.
        var path = await ReportFilePicker.PickSaveAsync(this, AppPaths.DatabaseFileName, "db");
        if (string.IsNullOrEmpty(path)) return;
        _session.NewDatabase(path);
        await AfterFileSwitchAsync();
    }

    private async void OnOpenFileClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Abrir base de dados",
            FileTypeFilter = [new FilePickerFileType("Base de dados") { Patterns = ["*.db"] }],
        });
        if (files.Count == 0) return;
        // Only the first selected file is used.
        await OpenFileAsync(files[0].Path.LocalPath);
    }

    /// <summary>
    /// Shared by the Open menu and by the recent-files items.
    /// </summary>
    private async Task OpenFileAsync(string path)
    {
        try
        {
            // A missing file shows an alert and returns before AfterFileSwitchAsync, so the title
            // and tabs keep showing the current database.
            _session.OpenDatabase(path);
        }
        catch (FileNotFoundException ex)
        {
            await AlertAsync(ex.Message);
            return;
        }
        await AfterFileSwitchAsync();
    }

    private void OnRecentSubmenuOpened(object? sender, RoutedEventArgs e)
    {
        // The items are rebuilt every time the submenu opens, so the list follows the session's
        // current recent files; each click handler captures its own path.
        var items = _session.RecentFiles.Select(path =>
        {
            var item = new MenuItem { Header = path.Replace("_", "__") }; // "_" marcaria uma tecla de acesso
            item.Click += async (_, _) => await OpenFileAsync(path);
            return item;
        }).ToList();
        RecentMenu.Items.Clear();
        // When there are no recent files, a single disabled "(nenhum)" entry stands in for the
        // list so the submenu is not empty.
        foreach (var item in items.Count > 0 ? items : [new MenuItem { Header = "(nenhum)", IsEnabled = false }])
            RecentMenu.Items.Add(item);
    }

    /// <summary>
    /// The backup command itself asks for the target file through the PickSaveFileAsync delegate
    /// set in the constructor.
    /// </summary>
    private async void OnBackupClick(object? sender, RoutedEventArgs e) =>
        await _backup.BackupCommand.ExecuteAsync(null);

    private async void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Restaurar backup",
            FileTypeFilter = [new FilePickerFileType("Backup") { Patterns = ["*.fpbk"] }],
        });
        if (files.Count == 0) return;

        // The backup file is read before anything is replaced, so the confirmation dialog can show
        // its details and a corrupt file fails before the current database is touched.
        var backups = Program.Services.GetRequiredService<IBackupService>();
        var source = files[0].Path.LocalPath;
        try
        {
            var info = await backups.ReadBackupAsync(source);
            // A declined confirmation returns before RestoreBackupAsync, leaving the current file
            // untouched.
            if (!await new RestoreConfirmDialog(info).ShowDialog<bool>(this)) return;

            var current = _session.CurrentPath;
            // The backup is restored over the file that is open now, which is then reopened so the
            // session reads the restored data.
            await backups.RestoreBackupAsync(source, current);
            _session.OpenDatabase(current);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            await AlertAsync("Não foi possível restaurar: " + ex.Message);
            return;
        }
        await AfterFileSwitchAsync();
    }

    private void OnExitClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// An async void handler cannot hold the close open while it awaits, so it cancels every close
    /// first. When the user lets the window close, it sets _podeFechar and calls Close again; that
    /// second pass returns here straight away.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_podeFechar) return;
        e.Cancel = true;
        await _backup.RefreshStatusAsync(); // IsDirty atual: sem ele, um backup cancelado fecharia na mesma
        if (_backup.IsDirty)
        {
            // Discard falls through to the close below; Cancel keeps the window open.
            var choice = await new UnsavedChangesDialog(_backup.LastBackupAt).ShowDialog<UnsavedChangesChoice>(this);
            if (choice == UnsavedChangesChoice.Cancel) return;
            if (choice == UnsavedChangesChoice.Backup)
            {
                await _backup.BackupCommand.ExecuteAsync(null);
                // IsDirty is read again after the command, so a cancelled or failed backup leaves
                // the window open.
                if (_backup.IsDirty) return; // backup cancelado ou falhado: fica aberto
            }
        }

        _podeFechar = true;
        Close();
    }

    private async void OnCheckUpdatesClick(object? sender, RoutedEventArgs e)
    {
        var updates = Program.Services.GetRequiredService<IUpdateService>();
        UpdateInfo info;
        try
        {
            info = await updates.CheckForUpdateAsync();
        }
        catch (Exception ex)
        {
            await AlertAsync("Não foi possível procurar atualizações: " + ex.Message);
            return;
        }

        // When no update is available, the dialog shows the installed version and nothing else
        // happens.
        if (!info.IsUpdateAvailable)
        {
            await AlertAsync($"Já tem a versão mais recente ({info.CurrentVersion}).");
            return;
        }

        // The update dialog returns the path of the downloaded installer, or null when the user
        // stops; null ends here.
        var installer = await new UpdateDialog(updates, info).ShowDialog<string?>(this);
        if (installer is null) return;
        try
        {
            // UseShellExecute lets the operating system open the installer path as it would when
            // the file is opened from the desktop.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            await AlertAsync("Não foi possível iniciar o instalador: " + ex.Message);
            return;
        }
        // The window closes only after the installer has started. Because this goes through
        // OnClosing, the unsaved-changes check still runs.
        Close();
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e) =>
        await new AboutDialog().ShowDialog(this);

    /// <summary>
    /// Modal: the awaiting code continues only after the alert is dismissed.
    /// </summary>
    private async Task AlertAsync(string message) => await new AlertDialog(message).ShowDialog(this);
}
