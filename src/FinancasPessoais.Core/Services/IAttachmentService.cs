namespace FinancasPessoais.Core.Services;

public interface IAttachmentService
{
    /// <summary>Copia o ficheiro para a pasta de attachments. Devolve o nome relativo a guardar em Movement.AnexoPath.</summary>
    Task<string> CopyAsync(string sourcePath, CancellationToken ct = default);

    /// <summary>Resolve o caminho absoluto a partir do nome relativo guardado em Movement.AnexoPath.</summary>
    string GetFullPath(string fileName);

    bool Exists(string fileName);

    void Delete(string fileName);
}
