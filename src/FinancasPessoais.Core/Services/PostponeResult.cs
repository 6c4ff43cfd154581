namespace FinancasPessoais.Core.Services;

public enum PostponeResult
{
    /// <summary>Adiamento aplicado.</summary>
    Sucesso = 0,

    /// <summary>Ocorrência não existe.</summary>
    NaoEncontrada,

    /// <summary>A nova data já está ocupada; escolher outra data.</summary>
    DataOcupada,
}
