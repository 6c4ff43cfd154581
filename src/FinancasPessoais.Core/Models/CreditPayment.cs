using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// Snapshot of a CreditFacility right BEFORE a CompraCartao Movement was applied,
/// so that reverting the Movement can restore the exact prior state (the forward path
/// deducts a flat Valor chosen by the user, which does not reverse-engineer from state).
/// One-to-one with its Movement.
/// </summary>
public partial class CreditPayment : BaseEntity
{
    [ObservableProperty]
    private int _creditFacilityId;

    [ObservableProperty]
    private int _movementId;

    [ObservableProperty]
    private int _prazoMesesAntes;

    [ObservableProperty]
    private DateOnly _dataProximaAntes;

    public CreditFacility CreditFacility { get; set; } = null!;
}
