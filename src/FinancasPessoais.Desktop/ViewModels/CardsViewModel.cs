/*
 * Loads credit card summaries from the card service into an observable list for binding, setting
 * IsBusy during the load and HasData when any card came back.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>Lista os cartões de crédito e a sua situação.</summary>
public partial class CardsViewModel : ObservableObject
{
    private readonly ICreditCardService _cards;

    public CardsViewModel(ICreditCardService cards) => _cards = cards;

    public ObservableCollection<CardSummary> Cartoes { get; } = new();

    [ObservableProperty]
    private CardSummary? _selected;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasData;

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Clearing before the await leaves the list empty while loading; the finally resets
            // IsBusy even if the service throws.
            Cartoes.Clear();
            foreach (var c in await _cards.GetCardsAsync())
                Cartoes.Add(c);
            HasData = Cartoes.Count > 0;
        }
        finally { IsBusy = false; }
    }
}
