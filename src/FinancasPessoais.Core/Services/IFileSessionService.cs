namespace FinancasPessoais.Core.Services;

public interface IFileSessionService
{
    /// <summary>Caminho absoluto do ficheiro .db atualmente aberto.</summary>
    string CurrentPath { get; }

    /// <summary>Lista de ficheiros recentes.</summary>
    IReadOnlyList<string> RecentFiles { get; }

    /// <summary>Inicializa o cofre.</summary>
    void Initialize();

    /// <summary>Cria um novo cofre no caminho indicado e abre-o.</summary>
    void NewDatabase(string path);

    /// <summary>Abre um cofre existente noutro caminho.</summary>
    void OpenDatabase(string path);
}
