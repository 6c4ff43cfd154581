using System.Collections.Generic;

namespace FinancasPessoais.Core.Services;

/// <summary>Resumo da importação de um ficheiro CSV.</summary>
public record ImportReport(int Imported, int Skipped, IReadOnlyList<string> Errors)
{
    public bool HasErrors => Errors.Count > 0;
}
