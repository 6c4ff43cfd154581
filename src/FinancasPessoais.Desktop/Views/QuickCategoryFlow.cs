using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Core.Services;
using FinancasPessoais.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Orquestra o popup de categoria rápida a partir de um ecrã: abre o diálogo com as categorias
/// atuais, cria o par categoria+subcategoria e devolve o par para o chamador (que o aplica ao form).
/// Devolve <c>null</c> se o utilizador cancelar.
/// </summary>
internal static class QuickCategoryFlow
{
    /// <param name="tipo">Tipo do movimento do form — restringe as sugestões às categorias compatíveis.</param>
    public static async Task<SubcategoryOption?> RunAsync(Avalonia.Controls.Window? owner, TipoMovimento tipo)
    {
        var categories = Program.Services.GetRequiredService<ICategoryRepository>();
        var quickCreate = Program.Services.GetRequiredService<ICategoryQuickCreateService>();

        var all = await categories.GetAllAsync();
        var sugestoes = all
            .Where(c => c.Ativa && Compativel(c.Tipo, tipo))
            .Select(c => c.Nome)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

        var dialog = new QuickCategoryDialog(new QuickCategoryViewModel(sugestoes));
        var result = await dialog.ShowDialog<QuickCategoryResult?>(owner);
        if (result is null)
        {
            return null;
        }

        // Cria com o tipo do form (Despesa/Receita), não com o tipo passivo da sugestão — assim a
        // categoria criada serve para aquele movimento e os seguintes do mesmo tipo.
        return await quickCreate.CreateAsync(result.Categoria, result.Subcategoria, tipo);
    }

    private static bool Compativel(TipoCategoria catTipo, TipoMovimento tipo) =>
        catTipo == TipoCategoria.Ambas || (tipo.EhReceita()
            ? catTipo == TipoCategoria.Receita
            : catTipo == TipoCategoria.Despesa);
}
