namespace FinancasPessoais.Core.Enums;

public enum TipoMovimento
{
    Entrada = 0,   // encaixa em Receita
    Saida = 1,     // encaixa em Despesa (atalho)
    CompraCartao,  // Despesa
    Reembolso      // Receita
}

public enum TipoConta
{
    Corrente = 0,
    Poupanca,
    Investimento,
    PigBank,
    Carteira,
    Cartao,
    Divida
}

/// <summary>
/// Extensões de comportamento dos <see cref="TipoConta"/>.
/// </summary>
public static class TipoContaExtensions
{
    /// <summary>
    /// Contas passivo: <see cref="TipoConta.Cartao"/> e <see cref="TipoConta.Divida"/>.
    /// </summary>
    public static bool EhPassivo(this TipoConta tipo) =>
        tipo is TipoConta.Cartao or TipoConta.Divida;
}

/// <summary>
/// Extensões de comportamento dos <see cref="TipoMovimento"/>.
/// </summary>
public static class TipoMovimentoExtensions
{
    /// <summary>
    /// Tipos que contam como despesa: o tipo-mãe <see cref="TipoMovimento.Saida"/>
    /// (atalho), além dos históricos <see cref="TipoMovimento.CompraCartao"/>.
    /// </summary>
    public static bool EhDespesa(this TipoMovimento tipo) =>
        tipo == TipoMovimento.Saida || tipo == TipoMovimento.CompraCartao;

    /// <summary>
    /// Tipos que contam como receita: o tipo-mãe <see cref="TipoMovimento.Entrada"/>
    /// (atalho), além do histórico <see cref="TipoMovimento.Reembolso"/>.
    /// </summary>
    public static bool EhReceita(this TipoMovimento tipo) =>
        tipo == TipoMovimento.Entrada || tipo == TipoMovimento.Reembolso;

    /// <summary>
    /// Se um movimento de <paramref name="tipo"/> entra num pedido de
    /// <paramref name="pedido"/>. O tipo-mãe "Saída" aceita todas as despesas,
    /// o tipo-mãe "Entrada" todas as receitas; os restantes só o próprio tipo.
    /// </summary>
    public static bool Corresponde(this TipoMovimento tipo, TipoMovimento pedido) => pedido switch
    {
        TipoMovimento.Saida => tipo.EhDespesa(),
        TipoMovimento.Entrada => tipo.EhReceita(),
        _ => tipo == pedido,
    };
}
