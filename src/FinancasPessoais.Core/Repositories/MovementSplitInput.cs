namespace FinancasPessoais.Core.Repositories;

/// <summary>Linha de um movimento dividido em várias subcategorias + um campo pra associar a uma
/// conta de destino de transferência opcional.</summary>
public record MovementSplitInput(int? SubcategoryId, decimal Valor, int? TransferToAccountId = null);
