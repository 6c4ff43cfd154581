using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// Conta bancária do utilizador (Banco, Numerário, etc.).
/// </summary>
public partial class Account : BaseEntity
{
    /// <summary>
    /// Detalhes da facilidade de crédito, se aplicável.
    /// </summary>
    public CreditFacility? CreditFacility { get; set; }

    /// <summary>
    /// Detalhes do cartão de crédito, se aplicável.
    /// </summary>
    public CreditCard? CreditCard { get; set; }

    [ObservableProperty]
    private string _nome = string.Empty;

    [ObservableProperty]
    private TipoConta _tipo;

    [ObservableProperty]
    private decimal _saldoInicial;

    [ObservableProperty]
    private string _moeda = "EUR";

    [ObservableProperty]
    private DateOnly _dataAbertura = DateOnly.FromDateTime(DateTime.Today);

    [ObservableProperty]
    private bool _ativa = true;

    [ObservableProperty]
    private string? _notas;

    /// <summary>
    /// Movimentos desta conta.
    /// </summary>
    public ICollection<Movement> Movements { get; } = new List<Movement>();
}
