/*
 * Exercises creating and opening database files through the test host. A new file must already
 * hold its schema and the seeded default categories, with no accounts and a cleared dirty flag.
 * Opening a path that does not exist must throw FileNotFoundException carrying the Portuguese
 * message shown to the user.
 */
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Tests;

public class FileSessionTests
{
    [Fact]
    public async Task NewDatabase_CreatesSchemaAndDefaultCategories()
    {
        TestHost.NewDatabase();

        var categorias = await TestHost.Get<ICategoryRepository>().GetAllAsync();
        Assert.Contains(categorias, c => c.Nome == "Alimentação");
        Assert.Contains(categorias, c => c.Nome == "Salário");
        Assert.Empty(await TestHost.Get<IAccountRepository>().GetAllAsync());
        Assert.False((await TestHost.Get<ISyncMetadataService>().GetAsync()).DirtyFlag);
    }

    [Fact]
    public void OpenDatabase_MissingFile_FailsWithMessage()
    {
        var ex = Assert.Throws<FileNotFoundException>(() =>
            TestHost.Get<IFileSessionService>().OpenDatabase(Path.Combine(TestHost.Root, "nao-existe.db")));
        Assert.Equal("Ficheiro de base de dados não encontrado.", ex.Message);
    }
}
