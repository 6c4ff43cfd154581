namespace FinancasPessoais.Core.Services;

public interface ICreditCardService
{
    /// <summary>Lista todos os cartões de crédito com estado calculado para a UI.</summary>
    Task<IReadOnlyList<CardSummary>> GetCardsAsync(CancellationToken ct = default);
}
