/*
 * Turns release notes written in plain Markdown into TextBlocks appended to a panel, one block per
 * non-empty line. Each line is trimmed and sorted by its start: headings starting with '#', list
 * items starting with "- " or "* ", and everything else as a paragraph. Other Markdown syntax is
 * kept as literal text.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace FinancasPessoais.Desktop.Views;

/// <summary>
/// Mostra as notas de uma versão (Markdown simples) como blocos de texto: títulos (#), itens de
/// lista (-, *) e parágrafos; o resto do Markdown fica como texto.
/// </summary>
public static class MarkdownNotesRenderer
{
    /// <summary>
    /// Appends to panel without clearing it, so the caller must empty the panel before rendering
    /// again.
    /// </summary>
    public static void Render(Panel panel, string markdown)
    {
        // CRLF is normalised first so Windows line endings leave no stray '\r' at the end of a
        // line.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith('#'))
            {
                // Counts the leading '#' characters: "## Novidades" gives nivel 2, the text
                // "Novidades" and size 14, while "# Versão" gives size 16.
                var nivel = line.TakeWhile(c => c == '#').Count();
                panel.Children.Add(new TextBlock
                {
                    Text = line[nivel..].Trim(),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = nivel <= 1 ? 16 : 14,
                    Margin = new Avalonia.Thickness(0, 6, 0, 2),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "• " + line[2..].Trim(),
                    Margin = new Avalonia.Thickness(12, 0, 0, 2),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            else
            {
                panel.Children.Add(new TextBlock
                {
                    Text = line,
                    Margin = new Avalonia.Thickness(0, 0, 0, 4),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
        }
    }
}
