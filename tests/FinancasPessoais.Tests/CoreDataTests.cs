using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Tests;

/// <summary>O contexto (comportamentos de apagar, marca de alterações) e os repositórios de contas e categorias.</summary>
public class CoreDataTests
{
    private static FinancasDbContext Db() => TestHost.Get<IDbContextFactory<FinancasDbContext>>().CreateDbContext();

    [Fact]
    public async Task SaveChanges_MarksFileDirtyAndStampsUpdatedAt()
    {
        TestHost.NewDatabase();
        var antes = DateTime.UtcNow;

        var conta = await TestHost.Get<IAccountRepository>().AddAsync(new Account { Nome = "Banco" });

        Assert.True((await TestHost.Get<ISyncMetadataService>().GetAsync()).DirtyFlag);
        Assert.True(conta.UpdatedAt >= antes);
    }

    [Fact]
    public async Task Delete_CascadesAndSetsNullWhereTheModelSays()
    {
        TestHost.NewDatabase();
        using (var db = Db())
        {
            var conta = new Account { Nome = "Crédito casa", Tipo = TipoConta.Credito };
            var credito = new CreditFacility { Account = conta, PrazoMeses = 10 };
            var mov = new Movement { Account = conta, Valor = 10, Descricao = "Prestação" };
            var banco = new Account { Nome = "Banco" };
            var rec = new RecurringMovement { Account = banco, ContaDestino = conta, Descricao = "Amortização", Valor = 5 };
            db.AddRange(conta, banco, credito, mov, rec);
            db.SaveChanges();
            db.CreditPayments.Add(new CreditPayment { CreditFacilityId = credito.Id, MovementId = mov.Id });
            db.RecurringOccurrences.Add(new RecurringOccurrence { RecurringMovement = rec, Movement = mov, Estado = EstadoOcorrencia.Confirmado });
            db.SaveChanges();
        }

        // Apagar o movimento confirmado deixa a ocorrência sem movimento.
        using (var db = Db())
        {
            db.Movements.Remove(db.Movements.Single());
            db.SaveChanges();
            Assert.Null(db.RecurringOccurrences.Single().MovementId);
        }

        // Apagar o crédito apaga os seus pagamentos.
        using (var db = Db())
        {
            db.CreditFacilities.Remove(db.CreditFacilities.Single());
            db.SaveChanges();
            Assert.Empty(db.CreditPayments);
        }

        // Apagar a conta apaga os movimentos recorrentes que a têm como destino.
        await TestHost.Get<IAccountRepository>().DeleteAsync(Db().Accounts.Single(a => a.Nome == "Crédito casa").Id);
        using (var db = Db())
            Assert.Empty(db.RecurringMovements);
    }

    [Fact]
    public async Task AccountRepository_KeepsInactiveAccountsAndUpdates()
    {
        TestHost.NewDatabase();
        var repo = TestHost.Get<IAccountRepository>();
        var conta = await repo.AddAsync(new Account { Nome = "Poupança", Ativa = true });

        conta.Ativa = false;
        conta.Nome = "Poupança antiga";
        await repo.UpdateAsync(conta);

        var todas = await repo.GetAllAsync();
        Assert.Equal("Poupança antiga", Assert.Single(todas).Nome);
        Assert.False((await repo.GetByIdAsync(conta.Id))!.Ativa);

        await repo.DeleteAsync(conta.Id);
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task CategoryRepository_AddsUpdatesAndDeletes()
    {
        TestHost.NewDatabase();
        var repo = TestHost.Get<ICategoryRepository>();
        var cat = await repo.AddAsync(new Category { Nome = "Animais", Tipo = TipoCategoria.Despesa });

        cat.Ativa = false;
        await repo.UpdateAsync(cat);
        Assert.Contains(await repo.GetAllAsync(), c => c.Id == cat.Id && !c.Ativa);

        await repo.DeleteAsync(cat.Id);
        Assert.Null(await repo.GetByIdAsync(cat.Id));
    }
}
