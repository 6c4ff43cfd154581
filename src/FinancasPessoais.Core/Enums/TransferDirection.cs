namespace FinancasPessoais.Core.Enums;

/// <summary>
/// Direção de um <c>Transfer</c> na perspetiva do movimento associado. <c>Out</c> = movimento é a perna que sai da conta de origem;
/// <c>In</c> = movimento é a perna de entrada na conta de destino.
/// </summary>
public enum TransferDirection
{
    Out = 0,
    In,
}
