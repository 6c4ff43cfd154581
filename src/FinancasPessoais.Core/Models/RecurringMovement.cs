/*
 * Holds one recurring movement definition: amount, type, description, account and category links,
 * a schedule, a warning lead time and a state. Fields marked ObservableProperty become generated
 * public properties that raise change notifications, and materialized instances are collected in
 * Occurrences.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Models;

public partial class RecurringMovement : BaseEntity
{
    public Account? Account { get; set; }
    /// <summary>
    /// Optional second account, linked through the nullable ContaDestinoId.
    /// </summary>
    public Account? ContaDestino { get; set; }
    public Category? Category { get; set; }
    public Subcategory? Subcategory { get; set; }

    /// <summary>
    /// Todas as ocorrências (materializadas) geradas por esta recorrência.
    /// </summary>
    public ICollection<RecurringOccurrence> Occurrences { get; } = new List<RecurringOccurrence>();

    [ObservableProperty] private string _descricao = string.Empty;
    [ObservableProperty] private int _accountId;
    [ObservableProperty] private int? _contaDestinoId;
    [ObservableProperty] private TipoMovimento _tipo;
    [ObservableProperty] private decimal _valor;
    [ObservableProperty] private int? _categoryId;
    [ObservableProperty] private int? _subcategoryId;

    // Escalonamento
    [ObservableProperty] private Periodicidade _periodicidade;
    /// <summary>
    /// These schedule details are nullable, and nothing here ties them to Periodicidade.
    /// </summary>
    [ObservableProperty] private int? _diaMes;
    [ObservableProperty] private DayOfWeek? _diaSemana;
    [ObservableProperty] private int? _intervaloDias;
    /// <summary>
    /// Defaults to the local date at the moment the object is created.
    /// </summary>
    [ObservableProperty] private DateOnly _dataInicio = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// End date and occurrence count are both optional and independent of each other here.
    /// </summary>
    [ObservableProperty] private DateOnly? _dataFim;
    [ObservableProperty] private int? _numOcorrencias;

    // Aviso
    [ObservableProperty] private int _avisoDiasAntes;

    // Controlo
    [ObservableProperty] private EstadoRecorrencia _estado;
}
