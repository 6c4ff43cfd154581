/*
 * Four occurrence states numbered 0–3; Pendente is the default zero value.
 */
namespace FinancasPessoais.Core.Enums;

public enum EstadoOcorrencia
{
    Pendente = 0,
    Confirmado,
    Adiado,
    Saltado,
}
