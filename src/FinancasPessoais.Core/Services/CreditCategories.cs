namespace FinancasPessoais.Core.Services;

/// <summary>Nomes das categorias/subcategorias usadas pelos serviços de crédito.</summary>
public static class CreditCategories
{
    /// <summary>Categoria de encargos financeiros.</summary>
    public const string Categoria = "Encargos financeiros";

    /// <summary>Subcategoria para juros.</summary>
    public const string Juros = "Juros de crédito";

    /// <summary>Subcategoria para imposto de selo.</summary>
    public const string ImpostoSelo = "Imposto de selo";

    /// <summary>Subcategoria para comissões.</summary>
    public const string Comissao = "Comissão de processamento";

    /// <summary>Subcategoria para anuidades.</summary>
    public const string Anuidade = "Anuidade de cartão";
}
