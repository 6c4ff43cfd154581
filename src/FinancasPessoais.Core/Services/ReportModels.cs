using FinancasPessoais.Core.Enums;

namespace FinancasPessoais.Core.Services;

/// <summary>Uma linha do relatório (agregada por categoria ou designação).</summary>
/// <param name="Categoria">Identificador principal da linha (categoria ou designação).</param>
/// <param name="Valor">Valor da linha.</param>
/// <param name="Percentagem">Percentagem relativa ao total.</param>
/// <param name="Subcategoria">Subcategoria opcional.</param>
public record CategoryReportRow(string Categoria, decimal Valor, double Percentagem, string? Subcategoria = null)
{
    /// <summary>Coleção de subcategorias (vazia por omissão).</summary>
    public IReadOnlyList<CategoryReportRow> Subcategorias { get; init; } = [];

    /// <summary><c>true</c> quando a linha representa uma subcategoria.</summary>
    public bool IsSubcategoria => Subcategoria is not null;

    /// <summary>Texto a apresentar na primeira coluna (com indentação para subcategorias).</summary>
    public string Nome => Subcategoria is not null ? "      " + Subcategoria : Categoria;
}

/// <summary>Resultado do relatório por categoria.</summary>
public record CategoryReport(TipoMovimento Tipo, DateOnly De, DateOnly Ate, IReadOnlyList<CategoryReportRow> Linhas, decimal Total);

/// <summary>Uma linha do relatório por designação (descrição do movimento).</summary>
public record DesignationReportRow(string Designacao, decimal Valor, double Percentagem);

/// <summary>Resultado do relatório por designação.</summary>
public record DesignationReport(TipoMovimento Tipo, DateOnly De, DateOnly Ate, IReadOnlyList<DesignationReportRow> Linhas, decimal Total);

/// <summary>Linha do relatório de receitas/despesas por mês.</summary>
public record IncomeExpenseRow(DateOnly Mes, decimal Receitas, decimal Despesas)
{
    /// <summary>Saldo líquido do mês (receitas − despesas).</summary>
    public decimal Liquido => Receitas - Despesas;
}
