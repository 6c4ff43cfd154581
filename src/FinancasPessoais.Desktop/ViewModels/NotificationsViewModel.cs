using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// VM dos alertas: lista as ocorrências recorrentes devolvidas pelo serviço
/// para a data de hoje e expõe a contagem para o badge.
/// </summary>
public partial class NotificationsViewModel : ObservableObject
{
    private readonly IRecurringOccurrenceService _service;

    public NotificationsViewModel(IRecurringOccurrenceService service)
    {
        _service = service;
    }

    public ObservableCollection<RecurringOccurrence> Alertas { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    [NotifyPropertyChangedFor(nameof(HasAlerts))]
    private int _count;

    public bool HasAlerts => Count > 0;

    public string BadgeText => Count == 1 ? "⚠ 1 alerta" : $"⚠ {Count} alertas";

    /// <summary>Recarrega a lista a partir do serviço. Pode ser chamado várias vezes.</summary>
    public async Task RefreshAsync()
    {
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        var items = await _service.GetAlertsAsync(hoje);

        Alertas.Clear();
        foreach (var item in items)
            Alertas.Add(item);

        Count = Alertas.Count;
    }
}
