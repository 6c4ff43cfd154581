/*
 * Records one instalment payment on a credit facility. It rebuilds the outstanding debt from the
 * credit account's opening balance and its movements, and takes the first row of a French
 * amortization table to split the instalment into interest and principal. It then writes a single
 * outflow from the bank account, with splits for interest, stamp duty, fee and principal transfer,
 * and a matching outflow on the credit account for the principal. It also advances the facility's
 * term and due date. Every write runs inside one database transaction on a freshly created
 * context.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

public class CreditPaymentService : ICreditPaymentService
{
    private readonly IDbContextFactory<FinancasDbContext> _factory;

    public CreditPaymentService(IDbContextFactory<FinancasDbContext> factory) => _factory = factory;

    public async Task<CreditPaymentResult> RegisterPaymentAsync(
        int facilityId, int bankAccountId, DateOnly data, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Each SaveChangesAsync below runs inside this transaction, so an exception before
        // CommitAsync leaves nothing persisted, including any auto-created category.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // 1) crédito + conta de fornecedor
        var credito = await db.CreditFacilities.Include(c => c.Account)
                        .FirstOrDefaultAsync(c => c.Id == facilityId, ct)
                        ?? throw new InvalidOperationException("Crédito não encontrado.");
        var conta = credito.Account ?? throw new InvalidOperationException("Conta do crédito não encontrada.");
        // A remaining term of zero or less is treated as fully repaid.
        if (credito.PrazoMeses <= 0) throw new InvalidOperationException("Crédito já está liquidado.");

        // 2) dívida atual = saldo inicial + efeitos dos movimentos
        var movs = await db.Movements.Where(m => m.AccountId == credito.Account.Id)
                            .Select(m => new { m.Tipo, m.Valor }).ToListAsync(ct);
        // Debt is positive here because outflows subtract. For example, an opening balance of 1000
        // with one 100 Saida gives 900.
        var dividaAtual = conta.SaldoInicial + movs.Sum(m => SignedDelta(m.Tipo, m.Valor));
        if (dividaAtual <= 0m)
            throw new InvalidOperationException("A conta de crédito não tem dívida por amortizar.");

        // 3) quebra da próxima prestação (juro, capital)
        var prox = AmortizationCalculator.Frances(
            capital: dividaAtual, taxaAnualPercent: credito.TaxaAnual,
            prazoMeses: credito.PrazoMeses, primeiraPrestacao: data);
        // Only the first row is used, recomputed from today's debt and remaining term, so earlier
        // rounding or extra payments are absorbed each month.
        var linha = prox.Tabela[0];
        var juro = linha.Juro;
        var capital = linha.Capital;
        // Stamp duty applies to interest only. For example, interest of 12.50 at 4% gives 0.50.
        var seloV = Math.Round(juro * credito.ImpostoSeloPercent / 100m, 2);
        var comissaoV = credito.ComissaoProcessamento;

        // 4) subcategorias por sistema (auto-cria a categoria "Encargos financeiros")
        var (sidJuros, sidSelo, sidComissao) = await EnsureSubcategoriasAsync(db, ct);

        // 5) move o dinheiro
        var total = capital + juro + seloV + comissaoV;

        // One outflow covers the whole instalment: principal, interest, stamp duty and fee.
        var prestacaoMov = new Movement
        {
            AccountId = bankAccountId, Tipo = TipoMovimento.Saida, Data = data, Valor = total,
            Descricao = "Prestação — " + credito.Account.Nome
        };
        db.Movements.Add(prestacaoMov);
        // Saving here assigns the Id that the splits below reference.
        await db.SaveChangesAsync(ct);      // para ter Id e poder referenciar no breakdown

        // 5a) breakdown da saída por subcategoria: juros, selo, comissão
        void AddSplit(int subId, decimal valor)
        {
            // Zero amounts, such as a facility with no fee, produce no split row.
            if (valor <= 0m) return;
            db.MovementSplits.Add(new MovementSplit
            {
                MovementId = prestacaoMov.Id, SubcategoryId = subId, Valor = valor
            });
        }
        AddSplit(sidJuros, juro);
        AddSplit(sidSelo, seloV);
        AddSplit(sidComissao, comissaoV);

        // 5b) abate o capital no saldo do crédito, ligado à prestação por um split
        //     de transferência com o movimento de contrapartida.
        if (capital > 0m)
        {
            // This Saida on the credit account reduces the rebuilt debt the next time a payment is
            // registered.
            var abate = new Movement
            {
                AccountId = credito.Account.Id, Tipo = TipoMovimento.Saida, Data = data,
                Valor = capital, Descricao = "Amortização — " + credito.Account.Nome
            };
            db.Movements.Add(abate);
            // Saved first so its Id can be stored as the transfer split's counterpart.
            await db.SaveChangesAsync(ct);
            db.MovementSplits.Add(new MovementSplit
            {
                MovementId = prestacaoMov.Id, TransferToAccountId = credito.Account.Id,
                CounterpartMovementId = abate.Id, Valor = capital
            });
        }
        await db.SaveChangesAsync(ct);

        // 6) avança o estado do crédito
        var prazoAntes = credito.PrazoMeses;
        var proxAntes = credito.DataProximaPrestacao;
        credito.PrazoMeses -= 1;
        credito.DataProximaPrestacao = credito.DataProximaPrestacao.AddMonths(1);
        // The term and due date from before this payment are stored alongside the instalment
        // movement.
        db.CreditPayments.Add(new CreditPayment
        {
            CreditFacilityId = credito.Id, MovementId = prestacaoMov.Id,
            PrazoMesesAntes = prazoAntes, DataProximaAntes = proxAntes
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The first value is interest plus principal and excludes stamp duty and fee, unlike the
        // movement total.
        return new CreditPaymentResult(juro + capital, capital, juro, seloV, comissaoV);
    }

    private static async Task<(int juros, int selo, int comissao)> EnsureSubcategoriasAsync(
        FinancasDbContext db, CancellationToken ct)
    {
        // The category is looked up by name and by the expense type, so an income category with
        // the same name is not reused.
        var cat = await db.Categories.Include(c => c.Subcategories)
            .FirstOrDefaultAsync(c => c.Nome == CreditCategories.Categoria && c.Tipo == TipoCategoria.Despesa, ct);
        if (cat is null)
        {
            cat = new Category { Nome = CreditCategories.Categoria, Tipo = TipoCategoria.Despesa };
            db.Categories.Add(cat);
        }
        Subcategory Ensure(string nome)
        {
            var sub = cat.Subcategories.FirstOrDefault(s => s.Nome == nome);
            // New subcategories are attached through the category's collection, so they are
            // inserted with it when it is new.
            if (sub is null) { sub = new Subcategory { Nome = nome }; cat.Subcategories.Add(sub); }
            return sub;
        }
        var juros = Ensure(CreditCategories.Juros);
        var selo = Ensure(CreditCategories.ImpostoSelo);
        var comissao = Ensure(CreditCategories.Comissao);
        // After this save, all three entities have database Ids, whether they were found or
        // created.
        await db.SaveChangesAsync(ct);   // garante Ids
        return (juros.Id, selo.Id, comissao.Id);
    }

    /// <summary>
    /// Variação que um movimento faz ao saldo de uma conta. Usado para
    /// reconstituir a dívida em aberto (SaldoInicial + movimentos).
    /// </summary>
    private static decimal SignedDelta(TipoMovimento tipo, decimal valor) => tipo switch
    {
        TipoMovimento.Entrada => valor,
        TipoMovimento.Saida => -valor,
        TipoMovimento.Aplicacao => -valor,
        TipoMovimento.Resgate => valor,
        TipoMovimento.Emprestimo => -valor,
        TipoMovimento.Reembolso => -valor,
        TipoMovimento.CompraCartao => valor,
        TipoMovimento.Transferencia => 0m,
        _ => 0m
    };
}
