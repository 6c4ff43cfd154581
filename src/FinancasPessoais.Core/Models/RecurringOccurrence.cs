using System;
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// Uma instância materializada de uma RecurringMovement.
/// Cada ocorrência está persistida na BD com estado próprio.
/// </summary>
public partial class RecurringOccurrence : BaseEntity
{
    public RecurringMovement? RecurringMovement { get; set; }
    public Movement?          Movement          { get; set; }

    [ObservableProperty] private int               _recurringMovementId;

    /// <summary>Data calculada pelo motor de recorrência.</summary>
    [ObservableProperty] private DateOnly          _dataPrevista;

    /// <summary>Data real de execução ou adiamento.</summary>
    [ObservableProperty] private DateOnly?         _dataEfetiva;

    /// <summary>Movimento gerado ao executar.</summary>
    [ObservableProperty] private int?              _movementId;

    /// <summary>Estado actual da ocorrência.</summary>
    [ObservableProperty] private EstadoOcorrencia  _estado;

    /// <summary>true se aberta (Pendente ou Adiada).</summary>
    public bool EstaAberta => Estado is EstadoOcorrencia.Pendente or EstadoOcorrencia.Adiado;

    /// <summary>true se aberta e vencida.</summary>
    public bool EstaAtrasada =>
        EstaAberta && DataPrevista < DateOnly.FromDateTime(DateTime.Today);
}
