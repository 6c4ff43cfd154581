namespace FinancasPessoais.Core.Enums;

public enum TipoConta
{
    Bancaria = 0,
    Pessoal,
    Investimento,

    /// <summary>Legado — novas contas de crédito devem usar <see cref="Credito"/>.</summary>
    LinhaCredito,

    Externa,

    /// <summary>Cartão de crédito. Contas deste tipo têm uma linha em CreditCards.</summary>
    CartaoCredito,

    /// <summary>Crédito (hipotecário/pessoal/consumo).</summary>
    Credito,
}
