/*
 * Three category types with values 0, 1 and 2 in declaration order.
 */
namespace FinancasPessoais.Core.Enums;

public enum TipoCategoria
{
    Receita = 0,
    Despesa,
    Ambas,
}
