/*
 * Pairs a transfer's outgoing and incoming movements, by id and by optional navigation objects.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

public partial class Transfer : BaseEntity
{
    [ObservableProperty]
    private int _movementOutId;

    [ObservableProperty]
    private int _movementInId;

    /// <summary>
    /// Can be null even when the matching id field holds a value.
    /// </summary>
    public Movement? MovementOut { get; set; }
    public Movement? MovementIn { get; set; }
}
