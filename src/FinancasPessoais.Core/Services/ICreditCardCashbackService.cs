namespace FinancasPessoais.Core.Services;

/// <summary>Gere o registo e agendamento de cashback de cartões de crédito.</summary>
public interface ICreditCardCashbackService
{
    /// <summary>Regista um cashback no cartão.</summary>
    Task RegisterAsync(int cardId, decimal valor, DateOnly data, string descricao, int? subcategoryId, CancellationToken ct = default);

    /// <summary>Agenda um cashback no cartão para a data indicada.</summary>
    Task ScheduleAsync(int cardId, decimal valor, DateOnly data, string descricao, int? subcategoryId, CancellationToken ct = default);
}
