using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// ViewModel do diálogo "Registar pagamento" de uma prestação. Recebe o crédito,
/// cuja primeira linha do quadro de amortização é a prestação a pagar, e as contas
/// de débito disponíveis, e mostra ao utilizador os montantes a debitar.
/// </summary>
public partial class RegisterPaymentViewModel : ObservableObject
{
    public string CreditoNome { get; }
    public string Resumo { get; }
    public ObservableCollection<Account> Contas { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private Account? _conta;

    [ObservableProperty] private DateTimeOffset _data;

    public bool IsValid => Conta is not null;

    public RegisterPaymentViewModel(CreditSummary credito, IReadOnlyList<Account> contas)
    {
        CreditoNome = credito.ContaNome;
        var prestacao = credito.Quadro.Count > 0 ? credito.Quadro[0] : null;
        Resumo = prestacao is not null
            ? $"Prestação: {prestacao.Total.ToString("N2", Pt)} €  (capital {prestacao.Capital.ToString("N2", Pt)} + juro "
              + $"{prestacao.Juro.ToString("N2", Pt)} + selo {prestacao.Selo.ToString("N2", Pt)} + comissão {prestacao.Comissao.ToString("N2", Pt)})"
            : "Crédito já liquidado.";
        Contas = new ObservableCollection<Account>(contas);
        Conta = Contas.FirstOrDefault();
        Data = credito.ProximaPrestacao.ToDateTime(TimeOnly.MinValue);
    }

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-PT");

    /// <summary>Resultado do diálogo.</summary>
    public PaymentChoice ToChoice() => new(Conta!.Id, DateOnly.FromDateTime(Data.LocalDateTime));
}
