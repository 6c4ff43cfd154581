using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// One line of a split Movement. "Is this a new split" is derivable from <c>BaseEntity.Id == 0</c>.
/// </summary>
public partial class MovementSplit : BaseEntity
{
    [ObservableProperty]
    private int _movementId;

    public Movement Movement { get; set; } = null!;

    // For expense-category lines.
    [ObservableProperty]
    private int? _subcategoryId;

    public Subcategory? Subcategory { get; set; }

    // For internal-transfer lines.
    [ObservableProperty]
    private int? _transferToAccountId;

    // For internal-transfer lines only: the counterpart Movement this line mirrors, if any.
    [ObservableProperty]
    private int? _counterpartMovementId;

    [ObservableProperty]
    private decimal _valor;

    /// <summary>Linha de transferência interna (tem conta de destino).</summary>
    public bool IsTransfer => TransferToAccountId.HasValue;
}
