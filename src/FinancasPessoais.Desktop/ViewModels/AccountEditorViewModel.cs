/*
 * Backs the account editor form: the constructor copies an existing account, and any loan or card
 * details passed in, into observable properties. The form edits only those properties.
 * ApplyToModel, BuildFacility and BuildCard write the values back into the same held objects when
 * called. Preview and CardPreview are text worked out again on every read, and the
 * NotifyPropertyChangedFor attributes tell the view to re-read them whenever an input they use
 * changes. Tipo decides which of the loan and card sections apply.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

public partial class AccountEditorViewModel : ObservableObject
{
    /// <summary>
    /// Kept for the editor's lifetime; when an existing account is given this is that same
    /// instance, so ApplyToModel changes it in place rather than filling a copy.
    /// </summary>
    private readonly Account _account;
    private readonly CreditFacility _facility;
    private readonly CreditCard _card;

    public AccountEditorViewModel(Account? existing = null, CreditFacility? facility = null, CreditCard? card = null)
    {
        if (existing == null)
        {
            _account = new Account();
            IsNew = true;
        }
        else
        {
            _account = existing;
            IsNew = false;
            Nome = existing.Nome;
            Tipo = existing.Tipo;
            SaldoInicial = existing.SaldoInicial;
            Moeda = existing.Moeda;
            DataAbertura = existing.DataAbertura.ToDateTime(TimeOnly.MinValue);
            Ativa = existing.Ativa;
            Notas = existing.Notas;
        }

        // Always non-null so BuildFacility has an object to write to; with no facility given, the
        // properties keep their defaults, such as a 12-month term and a 4.0 stamp duty percent.
        _facility = facility ?? new CreditFacility();
        if (facility is not null)
        {
            TaxaAnual = facility.TaxaAnual;
            PrazoMeses = facility.PrazoMeses;
            DataProximaPrestacao = facility.DataProximaPrestacao.ToDateTime(TimeOnly.MinValue);
            ImpostoSeloPercent = facility.ImpostoSeloPercent;
            ComissaoProcessamento = facility.ComissaoProcessamento;
        }

        // Same pattern as the facility: a fresh card keeps defaults such as a 3.0 minimum payment
        // percent and closing day 1.
        _card = card ?? new CreditCard();
        if (card is not null)
        {
            Limite = card.Limite;
            CartaoTaxaAnual = card.TaxaAnual;
            CartaoImpostoSeloPercent = card.ImpostoSeloPercent;
            Anuidade = card.Anuidade;
            MinPagamentoPercent = card.MinPagamentoPercent;
            MinPagamentoFixo = card.MinPagamentoFixo;
            DiaFecho = card.DiaFecho;
        }
    }

    public bool IsNew { get; }
    public string Title => IsNew ? "Nova conta" : "Editar conta";

    /// <summary>
    /// Changing the name re-evaluates IsValid, the only validation rule this editor holds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _nome = string.Empty;

    /// <summary>
    /// Tipo decides which sections and previews apply, so every property that depends on it is
    /// re-announced when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCredito))]
    [NotifyPropertyChangedFor(nameof(IsCreditoAmortizado))]
    [NotifyPropertyChangedFor(nameof(IsCartao))]
    [NotifyPropertyChangedFor(nameof(SaldoLabel))]
    [NotifyPropertyChangedFor(nameof(Preview))]
    [NotifyPropertyChangedFor(nameof(CardPreview))]
    private TipoConta _tipo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Preview))]
    [NotifyPropertyChangedFor(nameof(CardPreview))]
    private decimal _saldoInicial;

    [ObservableProperty]
    private string _moeda = "EUR";

    [ObservableProperty]
    private DateTimeOffset _dataAbertura = DateTimeOffset.Now;

    [ObservableProperty]
    private bool _ativa = true;

    [ObservableProperty]
    private string? _notas;

    // Credit facility fields
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private decimal _taxaAnual;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private int _prazoMeses = 12;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private DateTimeOffset _dataProximaPrestacao = DateTimeOffset.Now;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private decimal _impostoSeloPercent = 4.0m;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private decimal _comissaoProcessamento;

    // Card fields
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CardPreview))]
    private decimal _limite;

    /// <summary>
    /// Unlike Limite, the remaining card fields raise no CardPreview refresh, because that preview
    /// reads only Limite and SaldoInicial.
    /// </summary>
    [ObservableProperty]
    private decimal _cartaoTaxaAnual;

    [ObservableProperty]
    private decimal _cartaoImpostoSeloPercent = 4.0m;

    [ObservableProperty]
    private decimal _anuidade;

    [ObservableProperty]
    private decimal _minPagamentoPercent = 3.0m;

    [ObservableProperty]
    private decimal _minPagamentoFixo;

    [ObservableProperty]
    private int _diaFecho = 1;

    public bool IsValid => !string.IsNullOrWhiteSpace(Nome);
    public Array TiposConta => Enum.GetValues<TipoConta>();

    public bool IsCredito => Tipo.EhPassivo();
    public bool IsCartao => Tipo == TipoConta.CartaoCredito;
    /// <summary>
    /// Covers the liability types other than the credit card; only these get the instalment
    /// preview.
    /// </summary>
    public bool IsCreditoAmortizado => Tipo.EhPassivo() && Tipo != TipoConta.CartaoCredito;
    public string SaldoLabel => IsCredito ? "Saldo em dívida" : "Saldo inicial";

    static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    public string Preview
    {
        get
        {
            if (!IsCreditoAmortizado)
            {
                return string.Empty;
            }
            // The first element of the returned pair is discarded, since the preview needs only
            // the schedule rows.
            var (_, rows) = AmortizationCalculator.Frances(SaldoInicial, TaxaAnual, PrazoMeses, DateOnly.FromDateTime(DataProximaPrestacao.LocalDateTime), 1,
                ImpostoSeloPercent, ComissaoProcessamento);
            // An empty schedule yields a prompt to fill in the values instead of an error.
            if (rows.Count == 0)
            {
                return "Preencha os valores para ver a prestação.";
            }
            var p = rows[0];
            var fim = rows[rows.Count - 1].Data;
            // The total is shown beside its parts, Prestacao, Selo and Comissao, all formatted
            // with pt-PT grouping and a decimal comma, for example 1.234,50.
            return $"Prestação: {p.Total.ToString("N2", Pt)} € (juro+capital {p.Prestacao.ToString("N2", Pt)} + selo {p.Selo.ToString("N2", Pt)} + comissão {p.Comissao.ToString("N2", Pt)}) · Quitação: {fim.ToString("MM/yyyy", Pt)}";
        }
    }

    public string CardPreview
    {
        get
        {
            if (!IsCartao)
            {
                return string.Empty;
            }
            // Example: a limit of 1000 and a debt of 250 give 750 available; a debt above the
            // limit gives a negative figure.
            var disponivel = Limite - SaldoInicial;
            return $"Disponível: {disponivel.ToString("N2", Pt)} € (limite {Limite.ToString("N2", Pt)} − dívida {SaldoInicial.ToString("N2", Pt)})";
        }
    }

    /// <summary>
    /// Writes the edited values into the held account and returns it; it does not check IsValid, so
    /// the caller decides whether the result may be saved.
    /// </summary>
    public Account ApplyToModel()
    {
        _account.Nome = Nome.Trim();
        _account.Tipo = Tipo;
        _account.SaldoInicial = SaldoInicial;
        // A blank currency falls back to EUR; otherwise " eur " is stored as "EUR".
        _account.Moeda = string.IsNullOrWhiteSpace(Moeda) ? "EUR" : Moeda.Trim().ToUpperInvariant();
        _account.DataAbertura = DateOnly.FromDateTime(DataAbertura.LocalDateTime);
        _account.Ativa = Ativa;
        // Whitespace-only notes are stored as null rather than as an empty string.
        _account.Notas = string.IsNullOrWhiteSpace(Notas) ? null : Notas;
        return _account;
    }

    public CreditFacility BuildFacility()
    {
        _facility.TaxaAnual = TaxaAnual;
        _facility.PrazoMeses = PrazoMeses;
        _facility.DataProximaPrestacao = DateOnly.FromDateTime(DataProximaPrestacao.LocalDateTime);
        _facility.ImpostoSeloPercent = ImpostoSeloPercent;
        _facility.ComissaoProcessamento = ComissaoProcessamento;
        // The returned facility has its Account reference set to null; only its scalar fields come
        // from the form.
        _facility.Account = null!;
        return _facility;
    }

    public CreditCard BuildCard()
    {
        _card.Limite = Limite;
        _card.TaxaAnual = CartaoTaxaAnual;
        _card.ImpostoSeloPercent = CartaoImpostoSeloPercent;
        _card.Anuidade = Anuidade;
        _card.MinPagamentoPercent = MinPagamentoPercent;
        _card.MinPagamentoFixo = MinPagamentoFixo;
        _card.DiaFecho = DiaFecho;
        // As with the facility, the card's Account reference is left null and only the form's
        // scalar values are copied in.
        _card.Account = null!;
        return _card;
    }
}
