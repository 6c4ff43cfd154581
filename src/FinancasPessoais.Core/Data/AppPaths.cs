namespace FinancasPessoais.Core.Data;

/// <summary>
/// Where the app keeps its data: the user's AppData folder, the standard
/// place for Windows application data.
/// </summary>
public static class AppPaths
{
    /// <summary>Company folder.</summary>
    public const string CompanyFolder = "pt.joses";

    /// <summary>This app's own folder.</summary>
    public const string AppFolder = "financas_pessoais";

    /// <summary>
    /// The database file is "financas.db".
    /// NEVER rename it casually — an existing install silently gets a fresh, empty DB
    /// when this string changes. If it ever must change, add an Exists check first.
    /// </summary>
    public const string DatabaseFileName = "financas.db";

    /// <summary>Folder for attachments.</summary>
    public const string AttachmentsFolder = "attachments";

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CompanyFolder, AppFolder);

    public static string DatabasePath => Path.Combine(DataDirectory, DatabaseFileName);

    public static string AttachmentsDirectory => Path.Combine(DataDirectory, AttachmentsFolder);

    public static void EnsureDataDirectory() => Directory.CreateDirectory(DataDirectory);

    public static void EnsureAttachmentsDirectory() => Directory.CreateDirectory(AttachmentsDirectory);
}
