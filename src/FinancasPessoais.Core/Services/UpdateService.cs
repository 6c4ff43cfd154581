/*
 * Checks a configured JSON source for a newer version and downloads its installer.
 * CheckForUpdateAsync loads the settings, fetches the document and passes its root to Parse. Parse
 * reads either a custom manifest or a GitHub release, depending on UpdateSourceKind. The resulting
 * UpdateInfo compares the published version with BackupService.AppVersion. DownloadInstallerAsync
 * then streams the installer named in that UpdateInfo into the temp folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FinancasPessoais.Core.Data;

namespace FinancasPessoais.Core.Services;

/// <summary>Informação publicada na origem de atualizações, comparada com a versão instalada.</summary>
public record UpdateInfo(string LatestVersion, string CurrentVersion, string? ReleaseNotes, string InstallerUrl)
{
    /// <summary>
    /// A leading v or V is stripped from the published version only, so "v1.4.0" against "1.3.2"
    /// counts as available. If either string fails to parse, for instance a bare "2", the result is
    /// false.
    /// </summary>
    public bool IsUpdateAvailable =>
        Version.TryParse(LatestVersion.TrimStart('v', 'V'), out var latest)
        && Version.TryParse(CurrentVersion, out var current)
        && latest > current;
}

/// <summary>
/// Lê a origem configurada em <see cref="AppSettings.UpdateSourceUrl"/>: um manifest próprio
/// (<c>{"version","notes","url"}</c>) ou o documento de uma release no formato GitHub
/// (<c>tag_name</c>, <c>body</c>, <c>assets[].browser_download_url</c>).
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// One client shared by all instances, with a 30 second limit per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<UpdateInfo> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var settings = AppSettingsStore.Load();
        if (string.IsNullOrWhiteSpace(settings.UpdateSourceUrl))
            throw new InvalidOperationException("Nenhuma origem de atualizações configurada (UpdateSourceUrl em app-settings.json).");

        using var doc = await Http.GetFromJsonAsync<JsonDocument>(settings.UpdateSourceUrl, ct)
            ?? throw new InvalidDataException("Resposta vazia da origem de atualizações.");
        return Parse(doc.RootElement, settings.UpdateSourceKind);
    }

    public static UpdateInfo Parse(JsonElement root, UpdateSourceKind kind)
    {
        if (kind == UpdateSourceKind.GitHubRelease)
        {
            // Only the first asset is used, and an empty array gives a default element that
            // triggers the error below. A missing required property makes GetProperty throw.
            var asset = root.GetProperty("assets").EnumerateArray().FirstOrDefault();
            if (asset.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A release não tem nenhum instalador.");
            return new UpdateInfo(root.GetProperty("tag_name").GetString()!, BackupService.AppVersion,
                root.TryGetProperty("body", out var body) ? body.GetString() : null,
                asset.GetProperty("browser_download_url").GetString()!);
        }

        return new UpdateInfo(root.GetProperty("version").GetString()!, BackupService.AppVersion,
            root.TryGetProperty("notes", out var notes) ? notes.GetString() : null,
            root.GetProperty("url").GetString()!);
    }

    public async Task<string> DownloadInstallerAsync(UpdateInfo info, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var response = await Http.GetAsync(info.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        // The file name is the last segment of the URL path. An existing file with that name in
        // the temp folder is overwritten.
        var fileName = Path.GetFileName(new Uri(info.InstallerUrl).LocalPath);
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "financas-setup" : fileName);
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long lidos = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, n), ct);
            lidos += n;
            // Progress is a fraction from 0 to 1, reported only when the server sends a positive
            // length. The final 1 is reported in every case.
            if (total > 0) progress?.Report((double)lidos / total.Value);
        }
        progress?.Report(1);
        return path;
    }
}
