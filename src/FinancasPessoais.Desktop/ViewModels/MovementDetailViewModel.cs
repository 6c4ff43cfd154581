/*
 * Holds one drill-down result for display: the title, the subtitle, the movement lines and their
 * total.
 */
namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>Dados do detalhe drill-down de um mês (reutilizável).</summary>
public class MovementDetailViewModel
{
    public MovementDetailViewModel(string title, string subtitle, IReadOnlyList<FinancasPessoais.Core.Services.MovementDetailLine> lines)
    {
        Title = title;
        Subtitle = subtitle;
        Lines = lines;
        // The total is computed once from Valor. An empty list gives zero, and HasData then reads
        // false.
        Total = lines.Sum(l => l.Valor);
    }

    public string Title { get; }
    public string Subtitle { get; }
    public IReadOnlyList<FinancasPessoais.Core.Services.MovementDetailLine> Lines { get; }
    public decimal Total { get; }
    public bool HasData => Lines.Count > 0;
}
