using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// ViewModel do diálogo "Registar pagamento de crédito":
/// status do crédito (Pago/Parcial/Em atraso), saldo em falta, data da prestação
/// (vencimento) e conta de débito.
/// </summary>
public partial class RegisterPaymentViewModel : ObservableObject
{
    private decimal _montantBase;
    private CreditScheduleStatus? _status;
    private string _resumo = string.Empty;
    private bool _isValid;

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

    [ObservableProperty] private Account? _conta;
    [ObservableProperty] private DateTimeOffset _data;

    public RegisterPaymentViewModel(
        Loan loan,
        IReadOnlyList<Account> contas)
    {
        CreditoNome = loan.Nome;
        Contas      = new ObservableCollection<Account>(contas);

        var cutoff = LayoutCutoff.Compute(DateTimeOffset.UtcNow);
        var next   = CreditRows.Build(loan, null, cutoff).FirstOrDefault(r => !r.IsPrestado);

        if (next is null)
        {
            _status          = null;
            _montantBase     = loan.ValorPorPrestacao ?? 0m;

            Data     = UtcToday();
            Conta    = contas.Count > 0 ? contas[0] : null;
            Resumo   = "Sem prestação pendente.";
            IsValid  = false;
            return;
        }

        _status          = next.Status;
        _montantBase     = next.Montante;

        // O débito cai no dia da prestação.
        var queda = new DateOnly(next.Inicio.Year, next.Inicio.Month, next.Inicio.Day);
        Data = new DateTimeOffset(queda.Year, queda.Month, queda.Day,
            12, 0, 0, TimeSpan.Zero);

        Conta   = contas.Count > 0 ? contas[0] : null;
        IsValid = true;
        AtualizarResumo();
    }

    /// <summary>Válido quando há conta e data.</summary>
    public bool IsValid
    {
        get => _isValid;
        private set => SetProperty(ref _isValid, value);
    }

    /// <summary>Recalcula o resumo e a validade a partir de Conta e Data.</summary>
    public void AtualizarResumo()
    {
        var contaNome = Conta switch
        {
            null                                 => "(sem conta)",
            _ when Conta.Kind == AccountKind.Cash => Conta.Nome,
            _ when Conta.HasIban                 => Conta.NomeComIban,
            _ => Conta.Nome,
        };

        var prestacao = _status switch
        {
            CreditScheduleStatus.Pago     => "Prestação paga",
            CreditScheduleStatus.Parcial  => "Saldo em aberto",
            CreditScheduleStatus.EmAtraso => "Prestação em atraso",
            _                             => "Registar pagamento",
        };

        var valor = _montantBase > 0m
            ? $" · {_montantBase.ToString("N2", CultureInfo.GetCultureInfo("pt-PT"))}"
            : "";

        var data = Data == default ? "" : $" a {Data:dd-MM-yyyy}";

        Resumo = $"{prestacao}{valor}{data} · débito {contaNome}";
        IsValid = Conta is not null && Data != default;
    }

    partial void OnContaChanged(Account? value)
    {
        AtualizarResumo();
    }

    partial void OnDataChanged(DateTimeOffset value)
    {
        AtualizarResumo();
    }

    private static DateTimeOffset UtcToday()
    {
        var d = DateOnly.FromDateTime(DateTime.UtcNow);
        return new DateTimeOffset(d, new TimeOnly(12, 0, 0), TimeSpan.Zero);
    }
}
