using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public interface ITransferRepository
{
    /// <summary>Cria uma transferência entre duas contas.</summary>
    Task<Transfer> CreateAsync(int contaOrigemId, int contaDestinoId, decimal valor, DateOnly data, string descricao, string? notas = null, CancellationToken ct = default);

    /// <summary>Resolve <see cref="Transfer"/> a partir de um dos seus <see cref="Movement"/>. Devolve null se não houver.</summary>
    Task<Transfer?> GetByMovementIdAsync(int movementId, CancellationToken ct = default);

    /// <summary>Atualiza uma transferência existente: contas, valor, data, descrição e notas.</summary>
    Task UpdateAsync(int transferId, int contaOrigemId, int contaDestinoId, decimal valor, DateOnly data, string descricao, string? notas = null, CancellationToken ct = default);

    /// <summary>Apaga a transferência.</summary>
    Task DeleteAsync(int transferId, CancellationToken ct = default);
}
