/*
 * Drives the transfer dialog: one constructor preselects accounts for a new transfer, optionally
 * locking a requested source, and the other restores an existing transfer's accounts, amount, date
 * and notes. Account and amount changes re-raise IsValid and Descricao, Inverter swaps the
 * accounts together with their locks, and BuildRequest turns the final state into a
 * TransferRequest, which needs IsValid to be true first because it dereferences both accounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Desktop.ViewModels;

// Formulário de Nova/Editar transferência. Devolve um TransferRequest
// na confirmação.
public partial class TransferEditorViewModel : ObservableObject
{
    // Conjunto de contas que o utilizador pode escolher.
    public IReadOnlyList<Account> Accounts { get; }

    // Nova transferência: TransferId == null.
    // Editar: TransferId igual ao existente.
    public int? TransferId { get; }

    // Construtor pedido pelo botão "Nova transferência": origemId opcional
    // é pré-selecionado na origem.
    public TransferEditorViewModel(
        IReadOnlyList<Account> accounts,
        int? origemId = null)
    {
        Accounts = accounts;

        // An origemId missing from accounts falls through to the default selection below, with no
        // lock.
        if (origemId is int oid
            && accounts.FirstOrDefault(a => a.Id == oid) is { } origem)
        {
            // Origem pedida: fica pré-selecionada e bloqueada.
            // O utilizador só escolhe o destino.
            ContaOrigem = origem;
            OrigemLocked = true;
            // The destination is the first other account; with only one account it stays null and
            // IsValid stays false.
            ContaDestino = accounts.FirstOrDefault(a => a.Id != oid);
        }
        else
        {
            // Sem origem pedida: pré-seleciona as 2 primeiras contas como base
            // (melhor UX que iniciar a null).
            if (accounts.Count >= 1)
                ContaOrigem = accounts[0];
            // With a single account the destination stays null; with none, both accounts stay
            // null.
            if (accounts.Count >= 2)
                ContaDestino = accounts[1];
        }
    }

    // Construtor para Editar: faz pre-preenchimento a partir de um
    // TransferEditData.
    public TransferEditorViewModel(
        IReadOnlyList<Account> accounts,
        TransferEditData edit)
    {
        Accounts = accounts;
        TransferId = edit.TransferId;
        // An id missing from accounts leaves that side null, making IsValid false; both locks stay
        // false when editing.
        ContaOrigem = accounts.FirstOrDefault(a => a.Id == edit.ContaOrigemId);
        ContaDestino = accounts.FirstOrDefault(a => a.Id == edit.ContaDestinoId);
        Valor = edit.Valor;
        // The stored date becomes local midnight, and BuildRequest drops the time part again.
        Data = edit.Data.ToDateTime(TimeOnly.MinValue);
        Notas = edit.Notas;
    }

    // As transferências só guardam a data, não a hora.
    [ObservableProperty] private DateTimeOffset _data = DateTimeOffset.Now;

    // Dispara propriedades derivadas sempre que uma conta muda - a
    // descrição "Transferência de A para B" atualiza e o IsValid é reavaliado.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid), nameof(Descricao))]
    private Account? _contaOrigem;

    // Origem bloqueada quando foi pedida à partida.
    [ObservableProperty] private bool _origemLocked;

    // Destino bloqueado.
    [ObservableProperty] private bool _destinoLocked;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid), nameof(Descricao))]
    private Account? _contaDestino;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _valor;

    [ObservableProperty]
    private string? _notas;

    // Construído quando o utilizador confirma o diálogo.
    public TransferRequest BuildRequest()
        => new(
            TransferId: TransferId,
            ContaOrigemId: ContaOrigem!.Id,
            ContaDestinoId: ContaDestino!.Id,
            Valor: Valor,
            Data: DateOnly.FromDateTime(Data.LocalDateTime),
            Descricao: Descricao,
            Notas: string.IsNullOrWhiteSpace(Notas) ? null : Notas);

    // Inverter: troca origem e destino num só click.
    [RelayCommand]
    private void Inverter()
    {
        // The temporary holds the destination so both accounts survive the swap; each assignment
        // re-raises IsValid and Descricao.
        var temp = ContaDestino;
        ContaDestino = ContaOrigem;
        ContaOrigem = temp;

        // Os bloqueios acompanham as contas trocadas.
        var destinoLockedAntes = DestinoLocked;
        var origemLockedAntes = OrigemLocked;
        // Both locks are read before either is written; assigning directly would copy the
        // already-overwritten flag to both sides.
        OrigemLocked = destinoLockedAntes;
        DestinoLocked = origemLockedAntes;
    }

    // Título do diálogo (evita que o XAML faça lógica).
    public string Title => TransferId is null
        ? "Nova transferência"
        : "Editar transferência";

    // Linha descritiva quando já há ambas as contas.
    public string Descricao
        => ContaOrigem is not null && ContaDestino is not null
            ? $"Transferência de {ContaOrigem.Nome} para {ContaDestino.Nome}"
            : string.Empty;

    /// <summary>
    /// Rejects the same account on both sides and any amount of zero or less, so a Valor of 0 or -5
    /// is invalid.
    /// </summary>
    public bool IsValid
        => ContaOrigem is not null
           && ContaDestino is not null
           && ContaOrigem.Id != ContaDestino.Id
           && Valor > 0;
}
