namespace FinancasPessoais.Core.Enums;

/// <summary>Estado do movimento recorrente em si (ciclo de vida). Orthogonal a <see cref="EstadoOcorrencia"/> (cada data concreta).</summary>
public enum EstadoRecorrencia
{
    /// <summary>Activo — gera ocorrências em cada <c>RecurringOccurrenceService.GenerateUpcomingAsync</c>.</summary>
    Ativo = 0,

    /// <summary>Pausado — não gera nova ocorrência, mas as pendentes previamente geradas mantêm-se. Retomar é reversível.</summary>
    Pausado,

    /// <summary>Terminado — não gera nem aceita novas confirmações; histórico preservado para auditoria.</summary>
    Terminado,
}
