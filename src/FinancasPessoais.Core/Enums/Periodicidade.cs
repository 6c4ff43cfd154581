/*
 * Eight recurrence frequencies numbered 0–7, from Diaria through Custom.
 */
namespace FinancasPessoais.Core.Enums;

public enum Periodicidade
{
    Diaria = 0,
    Semanal,
    Quinzenal,
    Mensal,
    Trimestral,
    Semestral,
    Anual,
    Custom,
}
