namespace FinancasPessoais.Desktop.Reports;

/// <summary>Tabela de um relatório pronta a exportar: células já formatadas como texto.</summary>
public sealed class ReportTable
{
    public string Title { get; init; } = string.Empty;

    public string? Subtitle { get; init; }

    public IReadOnlyList<string> Columns { get; init; } = [];

    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = [];

    /// <summary>Linha de totais no fim da tabela (opcional).</summary>
    public IReadOnlyList<string>? TotalsRow { get; init; }

    /// <summary>Índices das colunas numéricas (alinhadas à direita no PDF).</summary>
    public IReadOnlyList<int> NumericColumns { get; init; } = [];

    /// <summary>Larguras relativas das colunas no PDF; vazio = todas iguais.</summary>
    public IReadOnlyList<float> ColumnWidths { get; init; } = [];
}
