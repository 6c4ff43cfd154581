using System.Text.Json;

namespace FinancasPessoais.Core.Data;

/// <summary>
/// What the app remembers between sessions: which file it was last working
/// on, and which ones have been opened recently.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The last file the user opened. Null until there is one to remember.
    /// </summary>
    public string? LastOpenedPath { get; set; }

    /// <summary>Endereço da origem de atualizações (manifest ou documento de releases). Null = não configurada.</summary>
    public string? UpdateSourceUrl { get; set; }

    public Services.UpdateSourceKind UpdateSourceKind { get; set; }

    public const int MaxRecentFiles = 5;

    // Most recent first.
    public List<string> RecentFiles { get; set; } = new();

    public void PushRecent(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecentFiles)
        {
            RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
        }

        LastOpenedPath = path;
    }

    /// <summary>Drop references to files that no longer exist on disk.</summary>
    public void PruneMissing()
    {
        RecentFiles.RemoveAll(p => !File.Exists(p));
        if (LastOpenedPath is not null && !File.Exists(LastOpenedPath))
        {
            LastOpenedPath = null;
        }
    }
}

/// <summary>
/// Loads and saves <see cref="AppSettings"/> as JSON in the data directory.
/// </summary>
public static class AppSettingsStore
{
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new();
            }

            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath))
                   ?? new();
        }
        catch (Exception)
        {
            return new(); // unreadable settings never block the app
        }
    }

    public static void Save(AppSettings settings)
    {
        AppPaths.EnsureDataDirectory();
        var json = JsonSerializer.Serialize(settings,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }

    private static string SettingsPath =>
        Path.Combine(AppPaths.DataDirectory, "app-settings.json");
}
