using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface IRecurringMovementRepository
{
    /// <summary>Todas as recorrências do cofre, com estado. Caller filtra ou ordena conforme precisa.</summary>
    Task<IReadOnlyList<RecurringMovement>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Uma recorrência por id, ou <c>null</c> se não existir.</summary>
    Task<RecurringMovement?> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Insere uma recorrência nova e devolve a entidade persistida.</summary>
    Task<RecurringMovement> AddAsync(RecurringMovement recurring, CancellationToken ct = default);

    /// <summary>Atualiza uma recorrência existente.</summary>
    Task UpdateAsync(RecurringMovement recurring, CancellationToken ct = default);

    /// <summary>Remove uma recorrência. Operação destrutiva — convém confirmar antes no UI.</summary>
    Task DeleteAsync(int id, CancellationToken ct = default);
}
