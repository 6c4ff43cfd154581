using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// Facilidade de crédito associada a uma conta.
/// </summary>
public partial class CreditFacility : BaseEntity
{
    /// <summary>
    /// Conta à qual pertence a facilidade de crédito.
    /// </summary>
    public Account Account { get; set; } = null!;

    [ObservableProperty]
    private int _accountId;

    [ObservableProperty]
    private decimal _taxaAnual;

    [ObservableProperty]
    private int _prazoMeses;

    [ObservableProperty]
    private decimal _impostoSeloPercent;

    [ObservableProperty]
    private decimal _comissaoProcessamento;

    [ObservableProperty]
    private DateOnly _dataProximaPrestacao = DateOnly.FromDateTime(DateTime.Today);
}
