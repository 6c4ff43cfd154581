namespace FinancasPessoais.Core.Enums;

/// <summary>
/// Extensões de comportamento dos <see cref="TipoConta"/>.
/// </summary>
public static class TipoContaExtensions
{
    /// <summary>
    /// Contas passivo: <see cref="TipoConta.CartaoCredito"/>, <see cref="TipoConta.Credito"/> e a legada <see cref="TipoConta.LinhaCredito"/>.
    /// </summary>
    public static bool EhPassivo(this TipoConta tipo) =>
        tipo is TipoConta.CartaoCredito or TipoConta.Credito or TipoConta.LinhaCredito;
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
