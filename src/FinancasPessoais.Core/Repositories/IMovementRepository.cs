using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface IMovementRepository
{
    /// <summary>Lista movimentos com os splits navegados.</summary>
    Task<IReadOnlyList<Movement>> GetAsync(MovementFilter? filter = null, CancellationToken ct = default);

    /// <summary>Movimento isolado por id, com splits navegados.</summary>
    Task<Movement?> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Insere um movimento com os seus splits.</summary>
    Task<Movement> AddAsync(Movement movement, IReadOnlyList<MovementSplitInput> splits, CancellationToken ct = default);

    /// <summary>Atualiza um movimento existente e substitui os seus splits.
    /// Movimentos de transferência são geridos em <see cref="ITransferRepository"/>.</summary>
    Task UpdateAsync(Movement movement, IReadOnlyList<MovementSplitInput> splits, CancellationToken ct = default);

    Task DeleteAsync(int id, CancellationToken ct = default);
}
