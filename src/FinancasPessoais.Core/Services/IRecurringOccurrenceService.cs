using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

public interface IRecurringOccurrenceService
{
    /// <summary>Cria ocorrências faltantes até <paramref name="upTo"/> inclusive.</summary>
    Task GenerateUpcomingAsync(DateOnly upTo, CancellationToken ct = default);

    /// <summary>Lista ocorrências pendentes com DataPrevista no intervalo.</summary>
    Task<IReadOnlyList<RecurringOccurrence>> GetPendingAsync(DateOnly desde, DateOnly ate, CancellationToken ct = default);

    /// <summary>Lista todas as ocorrências com DataPrevista no intervalo.</summary>
    Task<IReadOnlyList<RecurringOccurrence>> GetForPeriodAsync(DateOnly desde, DateOnly ate, CancellationToken ct = default);

    /// <summary>Ocorrências abertas com data igual ou anterior a <paramref name="ate"/>.</summary>
    Task<IReadOnlyList<RecurringOccurrence>> GetOpenUpToAsync(DateOnly ate, CancellationToken ct = default);

    /// <summary>A próxima ocorrência aberta de cada movimento recorrente, até <paramref name="horizon"/>.</summary>
    Task<IReadOnlyList<RecurringOccurrence>> GetNextOpenPerMovementAsync(DateOnly horizon, CancellationToken ct = default);

    /// <summary>Confirma a ocorrência <paramref name="occurrenceId"/>, criando o movimento correspondente.</summary>
    Task ConfirmAsync(int occurrenceId, DateOnly? dataEfetiva = null, CancellationToken ct = default);

    /// <summary>Adia a ocorrência para uma nova data. Devolve o resultado (<see cref="PostponeResult"/>).</summary>
    Task<PostponeResult> PostponeAsync(int occurrenceId, DateOnly novaData, CancellationToken ct = default);

    /// <summary>Marca a ocorrência como Saltado sem criar movimento.</summary>
    Task SkipAsync(int occurrenceId, CancellationToken ct = default);

    /// <summary>Alertas de ocorrências para a Home.</summary>
    Task<IReadOnlyList<RecurringOccurrence>> GetAlertsAsync(DateOnly today, CancellationToken ct = default);
}
