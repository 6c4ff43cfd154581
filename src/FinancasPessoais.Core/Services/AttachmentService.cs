/*
 * Copies user-chosen files into the attachments folder under a new name, and resolves, checks and
 * deletes stored files by that name. Callers must keep the name that CopyAsync returns, because
 * every other method takes it as its key.
 */
using FinancasPessoais.Core.Data;

namespace FinancasPessoais.Core.Services;

public class AttachmentService : IAttachmentService
{
    public async Task<string> CopyAsync(string sourcePath, CancellationToken ct = default)
    {
        AppPaths.EnsureAttachmentsDirectory();
        var fileName   = Path.GetFileName(sourcePath);
        // The GUID prefix keeps files with the same name from overwriting each other.
        var safeName   = $"{Guid.NewGuid():N}_{fileName}";
        var destPath   = Path.Combine(AppPaths.AttachmentsDirectory, safeName);

        await using var src = File.OpenRead(sourcePath);
        await using var dst = File.Create(destPath);
        await src.CopyToAsync(dst, ct);

        return safeName;
    }

    public string GetFullPath(string fileName) =>
        Path.Combine(AppPaths.AttachmentsDirectory, fileName);

    public bool Exists(string fileName) =>
        File.Exists(GetFullPath(fileName));

    public void Delete(string fileName)
    {
        var path = GetFullPath(fileName);
        if (File.Exists(path)) File.Delete(path);
    }
}
