/*
 * Groups account balances by account type; each group sums its accounts' SaldoAtual and
 * VariacaoMes values, and the snapshot totals skip groups of type Externa.
 */
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Services;

public record AccountBalance(Account Account, decimal SaldoAtual, decimal VariacaoMes)
{
    public bool TemVariacao => VariacaoMes != 0m;
}

public record AccountTypeBalance(TipoConta Tipo, IReadOnlyList<AccountBalance> Accounts)
{
    /// <summary>
    /// Enum values not listed here fall back to the member's name.
    /// </summary>
    public string TipoLabel => Tipo switch
    {
        TipoConta.Bancaria => "Bancárias",
        TipoConta.Pessoal => "Pessoais",
        TipoConta.Investimento => "Investimentos",
        TipoConta.LinhaCredito => "Linhas de crédito",
        TipoConta.CartaoCredito => "Cartões de crédito",
        TipoConta.Credito => "Créditos",
        TipoConta.Externa => "Externas",
        _ => Tipo.ToString()
    };

    public bool IsExterna => Tipo == TipoConta.Externa;
    public decimal Subtotal => Accounts.Sum(a => a.SaldoAtual);
    public decimal VariacaoMes => Accounts.Sum(a => a.VariacaoMes);
    public bool TemVariacao => VariacaoMes != 0m;
}

public record SituacaoAtualSnapshot(
    IReadOnlyList<AccountTypeBalance> Grupos,
    DateOnly InicioDoMes)
{
    /// <summary>
    /// Example: groups with subtotals 1000 and 250 plus an Externa group of 400 give a Total of
    /// 1250.
    /// </summary>
    public decimal Total => Grupos.Where(g => !g.IsExterna).Sum(g => g.Subtotal);
    public decimal VariacaoMesTotal => Grupos.Where(g => !g.IsExterna).Sum(g => g.VariacaoMes);
}
