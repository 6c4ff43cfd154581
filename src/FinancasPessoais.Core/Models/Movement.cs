/*
 * Describes an account movement as an observable entity with optional splits, plus unmapped
 * properties used only for display. TipoDisplay uses the transfer leg when one is set and
 * otherwise maps Tipo to an Entrada or Saída label. SaldoAcumulado holds a running balance that is
 * never persisted.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Models;

public partial class Movement : BaseEntity
{
    [ObservableProperty]
    private int _accountId;

    [ObservableProperty]
    private DateOnly _data = DateOnly.FromDateTime(DateTime.Today);

    [ObservableProperty]
    private TipoMovimento _tipo;

    [ObservableProperty]
    private decimal _valor;

    [ObservableProperty]
    private string _descricao = string.Empty;

    [ObservableProperty]
    private string? _anexoPath;

    [ObservableProperty]
    private string? _tags;

    [ObservableProperty]
    private string? _notas;

    public Account Account { get; set; } = null!;
    public ICollection<MovementSplit> Splits { get; } = new List<MovementSplit>();

    /// <summary>
    /// UI-only: which leg of a transfer this top-level Movement is rendering
    /// (outbound "Saída" vs inbound "Entrada"). Stays null for real Entrada/Saída/CompraCartao
    /// movements — those are resolved through Tipo. Never persisted.
    /// </summary>
    [NotMapped]
    public TransferDirection? TransferLeg { get; set; }

    /// <summary>
    /// CompraCartao is shown as Saída and Reembolso as Entrada; any other Tipo falls back to its
    /// enum name.
    /// </summary>
    [NotMapped]
    public string TipoDisplay => TransferLeg switch
    {
        TransferDirection.Out => "↔ Saída",
        TransferDirection.In => "↔ Entrada",
        _ => Tipo switch
        {
            TipoMovimento.Entrada => "Entrada",
            TipoMovimento.Saida => "Saída",
            TipoMovimento.CompraCartao => "Saída",
            TipoMovimento.Reembolso => "Entrada",
            _ => Tipo.ToString()
        }
    };

    /// <summary>
    /// Any non-empty AnexoPath shows the paperclip; null or empty gives an empty string.
    /// </summary>
    [NotMapped]
    public string AnexoIndicator => !string.IsNullOrEmpty(AnexoPath) ? "📎" : "";

    [NotMapped]
    public bool IsTransferLeg => TransferLeg != null;

    /// <summary>
    /// NotMapped is placed on the generated property so the running balance is not stored.
    /// </summary>
    [ObservableProperty]
    [property: NotMapped]
    private decimal? _saldoAcumulado;
}
