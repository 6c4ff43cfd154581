/*
 * Eight movement types numbered 0–7 in declaration order, Entrada being zero.
 */
namespace FinancasPessoais.Core.Enums;

public enum TipoMovimento
{
    Entrada = 0,
    Saida,
    Transferencia,
    Aplicacao,
    Resgate,
    Emprestimo,
    Reembolso,
    CompraCartao,
}
