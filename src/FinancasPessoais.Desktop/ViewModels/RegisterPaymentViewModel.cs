using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// ViewModel do diálogo "Registar pagamento" de uma prestação. Recebe o crédito,
/// cuja primeira linha do quadro de amortização é a prestação a pagar, e as contas
/// de débito disponíveis, e mostra ao utilizador os montantes a debitar, a data da
/// prestação (vencimento) e a conta de débito.
/// </summary>
public partial class RegisterPaymentViewModel : ObservableObject
{
    /// <summary>Montantes da prestação a pagar; <c>null</c> se o crédito já está liquidado.</summary>
    private readonly string? _prestacaoTexto;
    private string _resumo = string.Empty;

    /// <summary>Nome do crédito (para o subtítulo do diálogo).</summary>
    public string CreditoNome { get; }

    /// <summary>Resumo da prestação e do débito selecionado.</summary>
    public string Resumo
    {
        get => _resumo;
        private set => SetProperty(ref _resumo, value);
    }

    /// <summary>Contas elegíveis como fonte do débito.</summary>
    public ObservableCollection<Account> Contas { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private Account? _conta;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private DateTimeOffset _data;

    /// <summary>Válido quando há prestação por pagar, conta e data.</summary>
    public bool IsValid => _prestacaoTexto is not null && Conta is not null && Data != default;

    public RegisterPaymentViewModel(CreditSummary credito, IReadOnlyList<Account> contas)
    {
        CreditoNome = credito.ContaNome;
        var prestacao = credito.Quadro.Count > 0 ? credito.Quadro[0] : null;
        _prestacaoTexto = prestacao is not null
            ? $"Prestação: {prestacao.Total.ToString("N2", Pt)} €  (capital {prestacao.Capital.ToString("N2", Pt)} + juro "
              + $"{prestacao.Juro.ToString("N2", Pt)} + selo {prestacao.Selo.ToString("N2", Pt)} + comissão {prestacao.Comissao.ToString("N2", Pt)})"
            : null;
        Contas = new ObservableCollection<Account>(contas);
        Conta = Contas.FirstOrDefault();
        Data = credito.ProximaPrestacao.ToDateTime(TimeOnly.MinValue);
    }

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    /// <summary>Recalcula o resumo a partir de Conta e Data.</summary>
    public void AtualizarResumo()
    {
        if (_prestacaoTexto is null)
        {
            Resumo = "Crédito já liquidado.";
            return;
        }

        var contaNome = Conta?.Nome ?? "(sem conta)";
        var dataTexto = Data == default ? "" : $" a {Data:dd-MM-yyyy}";

        Resumo = $"{_prestacaoTexto}{dataTexto} · débito {contaNome}";
    }

    partial void OnContaChanged(Account? value)
    {
        AtualizarResumo();
    }

    partial void OnDataChanged(DateTimeOffset value)
    {
        AtualizarResumo();
    }

    /// <summary>Resultado do diálogo.</summary>
    public PaymentChoice ToChoice() => new(Conta!.Id, DateOnly.FromDateTime(Data.LocalDateTime));
}
