namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>O que o diálogo de transferência devolve ao confirmar (nova: <see cref="TransferId"/> null).</summary>
public record TransferRequest(
    int? TransferId,
    int ContaOrigemId,
    int ContaDestinoId,
    decimal Valor,
    DateOnly Data,
    string Descricao,
    string? Notas);

/// <summary>Dados de uma transferência existente para pré-preencher o editor.</summary>
public record TransferEditData(
    int TransferId,
    int ContaOrigemId,
    int ContaDestinoId,
    decimal Valor,
    DateOnly Data,
    string? Notas);
