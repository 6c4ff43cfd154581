/*
 * Backs a dialog that records a cashback credit against a card or edits one already recorded. The
 * first constructor starts a new entry with a default description and a debt summary. The second
 * preloads stored values and marks edit mode, which changes the title and button text and disables
 * scheduling. The optional OpenNewCategoryAsync callback lets the user create a subcategory that
 * is appended and selected. ToChoice packs the current fields into a CardCashbackChoice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>Resultado do diálogo de reembolso.</summary>
public record CardCashbackChoice(
    decimal Valor,
    DateOnly Data,
    string Descricao,
    int? SubcategoryId,
    bool Agendar);

/// <summary>Valor e descrição de uma nota de crédito de cashback.</summary>
public partial class CardCashbackViewModel : ObservableObject
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _valor;

    [ObservableProperty]
    private string _descricao = string.Empty;

    [ObservableProperty]
    private DateTimeOffset _data = DateTimeOffset.Now;

    [ObservableProperty]
    private SubcategoryOption? _subcategoria;

    [ObservableProperty]
    private bool _agendar;

    public string CartaoNome { get; }
    public string Resumo { get; }
    public bool IsEdicao { get; }

    public string DialogTitle => IsEdicao ? "Editar reembolso" : "Registar reembolso";
    public string ConfirmLabel => IsEdicao ? "Guardar" : "Confirmar";

    public ObservableCollection<SubcategoryOption> Subcategorias { get; }
    public IReadOnlyList<string> Designacoes { get; }
    public bool PodeAgendar => !IsEdicao;

    public CardCashbackViewModel(
        CardSummary cartao,
        IReadOnlyList<SubcategoryOption> subcategorias,
        IReadOnlyList<string> designacoes)
    {
        CartaoNome = cartao.ContaNome;
        Subcategorias = new ObservableCollection<SubcategoryOption>(subcategorias);
        Designacoes = designacoes;
        Descricao = "Reembolso — " + cartao.ContaNome;
        // The debt is shown with two decimals using pt-PT separators, whatever the current
        // culture.
        Resumo = "Dívida atual: " + cartao.Divida.ToString("N2", Pt) + " €";
    }

    /// <summary>Modo de edição de um reembolso já registado.</summary>
    public CardCashbackViewModel(
        string cartaoNome,
        IReadOnlyList<SubcategoryOption> subcategorias,
        IReadOnlyList<string> designacoes,
        decimal valor,
        DateOnly data,
        string descricao,
        int? subcategoryId)
    {
        IsEdicao = true;
        CartaoNome = cartaoNome;
        Subcategorias = new ObservableCollection<SubcategoryOption>(subcategorias);
        Designacoes = designacoes;
        Valor = valor;
        // Midnight of the stored date converts with the local offset, so ToChoice reads the same
        // date back through LocalDateTime.
        Data = data.ToDateTime(TimeOnly.MinValue);
        Descricao = descricao;
        // With no matching option, including a null id, the selection stays unset.
        Subcategoria = Subcategorias.FirstOrDefault(o => o.Id == subcategoryId) ?? Subcategoria;
        Resumo = string.Empty;
    }
    /// <summary>Abre o diálogo "Nova categoria" (opcional). Devolve a subcategoria criada.</summary>
    public Func<TipoMovimento, Task<SubcategoryOption?>>? OpenNewCategoryAsync { get; set; }

    [RelayCommand]
    private async Task NovaCategoriaAsync()
    {
        // Without a callback, or when the dialog returns null, the list and selection stay
        // unchanged.
        if (OpenNewCategoryAsync is null) return;
        var nova = await OpenNewCategoryAsync(TipoMovimento.Reembolso);
        if (nova is null) return;
        // The new option is added before it is selected, so the selected item is part of the bound
        // list.
        Subcategorias.Add(nova);
        Subcategoria = nova;
    }

    /// <summary>
    /// Zero or negative amounts are invalid, and a change to Valor raises notification for this
    /// property.
    /// </summary>
    public bool IsValid => Valor > 0;

    /// <summary>
    /// Edit mode always yields Agendar false, and an empty selection gives a null subcategory id.
    /// </summary>
    public CardCashbackChoice ToChoice() => new(
        Valor,
        DateOnly.FromDateTime(Data.LocalDateTime),
        Descricao.Trim(),
        Subcategoria?.Id,
        PodeAgendar && Agendar);
}
