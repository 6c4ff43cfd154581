/*
 * Exports a report table either as CSV text or as a drawn PDF. The CSV path writes the header, the
 * rows and the optional totals row, quoting cells where needed. The PDF path draws the title,
 * subtitle and column header on the first page, then the rows. When a row would pass the bottom
 * margin, it starts a new page and repeats the bold header.
 */
using System.Text;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace FinancasPessoais.Desktop.Reports;

/// <summary>Escreve uma <see cref="ReportTable"/> em CSV (separador ";", UTF-8 com BOM, para o Excel pt-PT) ou em PDF A4.</summary>
public static class ReportExporter
{
    public static async Task ExportCsvAsync(ReportTable table, string path)
    {
        var sb = new StringBuilder();
        AppendCsv(sb, table.Columns);
        foreach (var row in table.Rows) AppendCsv(sb, row);
        if (table.TotalsRow is not null) AppendCsv(sb, table.TotalsRow);
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Cells containing a semicolon, a quote or a line break are wrapped in quotes with inner
    /// quotes doubled, so diz "x" becomes "diz ""x""". Other cells are written as they are.
    /// </summary>
    private static void AppendCsv(StringBuilder sb, IEnumerable<string> cells) =>
        sb.AppendLine(string.Join(";", cells.Select(c =>
            c.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c)));

    public static void ExportPdf(ReportTable table, string path)
    {
        const double margem = 40, alturaLinha = 16;
        var fonte = new XFont("DejaVu Sans", 9);
        var negrito = new XFont("DejaVu Sans", 9, XFontStyle.Bold);

        using var doc = new PdfDocument();
        doc.Info.Title = table.Title;
        PdfPage page = null!;
        XGraphics gfx = null!;
        double y = 0;

        // Column widths are relative weights. If their count differs from the column count, every
        // column gets the same width.
        var pesos = table.ColumnWidths.Count == table.Columns.Count
            ? table.ColumnWidths.Select(w => (double)w).ToArray()
            : Enumerable.Repeat(1.0, table.Columns.Count).ToArray();

        void NovaPagina()
        {
            // Disposes the previous page's graphics before opening the next; on the first call
            // there is none.
            gfx?.Dispose();
            page = doc.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            // Tabelas largas (uma coluna por mês) em paisagem, para os números caberem.
            if (table.Columns.Count > 6) page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            gfx = XGraphics.FromPdfPage(page);
            y = margem;
        }

        void Linha(IReadOnlyList<string> cells, XFont f)
        {
            // The repeated header cannot recurse again, because the new page resets y to the top
            // margin.
            if (y + alturaLinha > page.Height.Point - margem)
            {
                NovaPagina();
                Linha(table.Columns, negrito);
            }
            var largura = page.Width.Point - 2 * margem;
            double x = margem;
            for (int i = 0; i < cells.Count && i < pesos.Length; i++)
            {
                // Each width is its share of the usable width. With weights 2, 1, 1 and 515 points
                // usable, columns get 257.5, 128.75 and 128.75.
                var w = largura * pesos[i] / pesos.Sum();
                var rect = new XRect(x + 2, y, w - 4, alturaLinha);
                var fmt = table.NumericColumns.Contains(i) ? XStringFormats.CenterRight : XStringFormats.CenterLeft;
                gfx.DrawString(Cortar(gfx, cells[i], f, w - 4), f, XBrushes.Black, rect, fmt);
                x += w;
            }
            y += alturaLinha;
        }

        NovaPagina();
        gfx.DrawString(table.Title, new XFont("DejaVu Sans", 14, XFontStyle.Bold), XBrushes.Black, margem, y + 12);
        y += 24;
        if (!string.IsNullOrEmpty(table.Subtitle))
        {
            gfx.DrawString(table.Subtitle, fonte, XBrushes.Gray, margem, y + 8);
            y += 18;
        }
        Linha(table.Columns, negrito);
        foreach (var row in table.Rows) Linha(row, fonte);
        if (table.TotalsRow is not null) Linha(table.TotalsRow, negrito);
        // Disposes the last page's graphics before saving.
        gfx.Dispose();
        doc.Save(path);
    }

    /// <summary>Corta o texto com reticências para caber na largura da coluna.</summary>
    private static string Cortar(XGraphics gfx, string texto, XFont f, double largura)
    {
        if (gfx.MeasureString(texto, f).Width <= largura) return texto;
        // Drops one character at a time until the text plus the ellipsis fits, keeping at least
        // one character.
        while (texto.Length > 1 && gfx.MeasureString(texto + "…", f).Width > largura)
            texto = texto[..^1];
        return texto + "…";
    }
}
