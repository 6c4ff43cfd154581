/*
 * Backs the backup screen. RefreshStatusAsync loads the last backup time and dirty flag from the
 * metadata service. BackupAsync asks the view for a save path, writes the backup and then updates
 * those same two properties. Both properties notify StatusText, so the status line recomputes
 * whenever either changes. The view must assign PickSaveFileAsync before the backup command does
 * anything; AlertAsync is optional.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// ViewModel da secção "Backup" — apresenta o estado da última cópia e
/// oferece exportar a base de dados como .fpbk.
/// </summary>
public partial class BackupViewModel : ObservableObject
{
    private readonly IBackupService _backupService;
    private readonly ISyncMetadataService _metadataService;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private DateTime? _lastBackupAt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _isDirty;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Abre o "Guardar como…" e devolve o caminho escolhido.
    /// Null ou vazio se cancelado.
    /// </summary>
    public Func<string, Task<string?>>? PickSaveFileAsync { get; set; }

    /// <summary>Para mostrar mensagens.</summary>
    public Func<string, Task>? AlertAsync { get; set; }

    public string StatusText
    {
        get
        {
            // A null timestamp means no backup is recorded; otherwise it is converted to local
            // time before formatting.
            var s = LastBackupAt is { } d
                ? $"Backup: {d.ToLocalTime():dd/MM/yyyy HH:mm}"
                : "Backup: nunca";
            return IsDirty ? s + " · alterações por gravar" : s;
        }
    }

    public BackupViewModel(
        IBackupService backupService,
        ISyncMetadataService metadataService)
    {
        _backupService = backupService;
        _metadataService = metadataService;
    }

    [RelayCommand]
    public async Task RefreshStatusAsync()
    {
        var meta = await _metadataService.GetAsync();
        LastBackupAt = meta.LastSyncAt;
        IsDirty = meta.DirtyFlag;
    }

    [RelayCommand]
    private async Task BackupAsync()
    {
        // With no picker assigned, the command returns silently.
        if (PickSaveFileAsync is null) return;

        var suggested = $"financas-{DateTime.Today:yyyy-MM-dd}.fpbk";
        var path = await PickSaveFileAsync(suggested);
        // A null or empty path means the dialog was cancelled, so nothing is written and IsBusy is
        // never set.
        if (string.IsNullOrEmpty(path)) return;

        IsBusy = true;
        try
        {
            var meta = await _backupService.CreateBackupAsync(path);
            // The time comes from the backup result rather than the clock. The data is now saved,
            // so the dirty flag is cleared.
            LastBackupAt = meta.CreatedAt;
            IsDirty = false;

            if (AlertAsync is not null)
                await AlertAsync(
                    "Backup criado com sucesso.\n\n" +
                    $"Ficheiro: {path}\n" +
                    $"Movimentos: {meta.MovementsCount}\n" +
                    $"Contas: {meta.AccountsCount}");
        }
        catch (Exception ex)
        {
            // If CreateBackupAsync throws, LastBackupAt and IsDirty keep their previous values and
            // only the message is shown.
            if (AlertAsync is not null)
                await AlertAsync("Falha a criar backup: " + ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the busy state never sticks.
            IsBusy = false;
        }
    }
}
