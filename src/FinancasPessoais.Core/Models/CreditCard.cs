using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// Cartão de crédito associado a uma conta.
/// </summary>
public partial class CreditCard : BaseEntity
{
    /// <summary>
    /// Conta à qual pertence o cartão de crédito.
    /// </summary>
    public Account Account { get; set; } = null!;

    [ObservableProperty]
    private int _accountId;

    [ObservableProperty]
    private decimal _limite;

    [ObservableProperty]
    private decimal _taxaAnual;

    [ObservableProperty]
    private decimal _impostoSeloPercent;

    [ObservableProperty]
    private decimal _anuidade;

    [ObservableProperty]
    private decimal _minPagamentoPercent;

    [ObservableProperty]
    private decimal _minPagamentoFixo;

    [ObservableProperty]
    private int _diaFecho = 1;
}
