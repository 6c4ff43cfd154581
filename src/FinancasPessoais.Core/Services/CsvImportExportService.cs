/*
 * Exports movements to a semicolon-separated UTF-8 CSV, writes an Excel import template, and
 * imports movements from either CSV or XLSX. For import, ReadRowsAsync turns both formats into the
 * same list of string arrays in CSV text form, so preview and import share one parsing path.
 * DetectLayout reads the first row to decide whether "Conta" and "Saldo" columns exist, and
 * CsvLayout turns that into column indexes. Import validates each row, resolves the account by
 * name and the category by a "Categoria>Subcategoria" key, and saves each movement as it goes.
 * Each method that needs the database opens its own context from the factory.
 */
using System.IO;
using System.Text;
using ClosedXML.Excel;
using FinancasPessoais.Core.Data;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Services;

public class CsvImportExportService : IImportExportService
{
    /// <summary>
    /// Contexts are created per call and disposed at its end, so the service keeps no database
    /// state between calls.
    /// </summary>
    private readonly IDbContextFactory<FinancasDbContext> _factory;
    /// <summary>
    /// The same culture formats amounts on export and parses them on import, so a decimal comma
    /// round-trips: 1234.5 is written as "1234,50" and read back as 1234.50.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtPt
        = System.Globalization.CultureInfo.GetCultureInfo("pt-PT");
    private const string Separator = ";";
    /// <summary>
    /// Written into Categorizacao when a movement has more than one non-transfer split; on import
    /// this text is ignored, so such rows import without a category and without an error message.
    /// </summary>
    private const string MultiplosMarker = "(múltiplos splits)";
    /// <summary>
    /// Column order matches CsvLayout with HasConta and HasSaldo both true, and the first cell
    /// starts with "Data", so IsHeader recognises an exported file's header.
    /// </summary>
    private const string Header =
        "Data;Conta;Tipo;Valor;Saldo;Descricao;Categorizacao;Notas";

    // Modelo Excel
    private static readonly string[] TemplateHeaders =
        ["Data*", "Tipo*", "Valor*", "Descricao*", "Categorizacao", "Notas"];
    /// <summary>
    /// Import looks this sheet up by name, case-insensitively, and falls back to the first sheet.
    /// </summary>
    private const string SheetMovimentos = "Movimentos";
    private const string SheetCategorias = "Categorias";
    private const string SheetInstrucoes = "Instruções";

    public CsvImportExportService(IDbContextFactory<FinancasDbContext> factory)
        => _factory = factory;

    /// <summary>
    /// Writes the movements in the given order without querying the database; a null Account or
    /// Subcategory gives an empty name. Returns the total count and how many rows got the
    /// multiple-splits marker.
    /// </summary>
    public async Task<ExportReport> ExportMovementsAsync(
        string destinationPath,
        IReadOnlyList<Movement> movements,
        CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        int multiplos = 0;

        foreach (var m in movements)
        {
            // The '-' in this format is a literal, so the text is always year-month-day, which
            // TryParseData accepts.
            var data  = m.Data.ToString("yyyy-MM-dd");
            var conta = Escape(m.Account?.Nome ?? "");
            var tipo  = Escape(m.TipoDisplay);
            var val   = m.Valor.ToString("F2", PtPt);
            // Left empty when there is no running balance; import skips this column by position,
            // so its content is never read.
            var saldo = m.SaldoAcumulado?.ToString("F2", PtPt) ?? "";
            var desc  = Escape(m.Descricao);

            // Categorização: "Categoria > Subcategoria"
            var splits = m.Splits.Where(s => !s.IsTransfer).ToList();
            string cat;
            if (splits.Count == 0)
                cat = "";
            else if (splits.Count == 1)
            {
                var s = splits[0];
                var c = s.Subcategory?.Category?.Nome ?? "";
                var sc = s.Subcategory?.Nome ?? "";
                // Import removes the spaces around " > ", so this text matches the lookup key.
                cat = Escape($"{c} > {sc}");
            }
            else
            {
                multiplos++;
                cat = MultiplosMarker;
            }

            var notas = Escape(m.Notas ?? "");
            sb.Append(data).Append(Separator)
              .Append(conta).Append(Separator)
              .Append(tipo).Append(Separator)
              .Append(val).Append(Separator)
              .Append(saldo).Append(Separator)
              .Append(desc).Append(Separator)
              .Append(cat).Append(Separator)
              .Append(notas);
            // Fields containing line breaks were quoted by Escape, which lets ReadRowsAsync rejoin
            // them into one record.
            sb.AppendLine();
        }

        // The file starts with a UTF-8 byte order mark; File.ReadAllLinesAsync detects it on
        // import, so accented text such as "Saída" reads back unchanged.
        await File.WriteAllTextAsync(destinationPath, sb.ToString(),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), ct);

        return new ExportReport(movements.Count, multiplos);
    }

    /// <summary>
    /// Lists only active subcategories of active categories, sorted by category then subcategory
    /// name, so the Categorias sheet offers only names the import lookup can match.
    /// </summary>
    public async Task WriteImportTemplateAsync(
        string destinationPath, string? contaDestino = null, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var subs = await db.Subcategories
            .AsNoTracking()
            .Include(s => s.Category)
            .Where(s => s.Ativa && s.Category.Ativa)
            .OrderBy(s => s.Category.Nome).ThenBy(s => s.Nome)
            .ToListAsync(ct);

        using var wb = new XLWorkbook();

        var wsMov = wb.AddWorksheet(SheetMovimentos);
        for (int i = 0; i < TemplateHeaders.Length; i++)
            wsMov.Cell(1, i + 1).Value = TemplateHeaders[i];
        wsMov.Row(1).Style.Font.Bold = true;
        // Dates typed here are stored as date cells, and CellText turns those back into yyyy-MM-dd
        // text.
        wsMov.Column(1).Style.DateFormat.Format = "yyyy-mm-dd";
        wsMov.Columns().AdjustToContents();

        var wsCat = wb.AddWorksheet(SheetCategorias);
        wsCat.Cell(1, 1).Value = "Categoria";
        wsCat.Cell(1, 2).Value = "Subcategoria";
        wsCat.Cell(1, 3).Value = "Copiar e Colar em Categorizacao";
        wsCat.Row(1).Style.Font.Bold = true;
        int rowCat = 2;
        foreach (var s in subs)
        {
            var cat = s.Category?.Nome ?? "";
            wsCat.Cell(rowCat, 1).Value = cat;
            wsCat.Cell(rowCat, 2).Value = s.Nome;
            // Gives the exact "Cat > Sub" text that import accepts once the spaces around ">" are
            // removed.
            wsCat.Cell(rowCat, 3).Value = $"{cat} > {s.Nome}";
            rowCat++;
        }
        wsCat.Columns().AdjustToContents();

        // contaDestino only changes the instruction text; the Movimentos sheet has no Conta
        // column, so importing the template still needs a default account.
        WriteInstructionsSheet(wb, contaDestino);

        wb.SaveAs(destinationPath);
    }

    /// <summary>
    /// Adds the help sheet: a title, a table with one row per template column, then closing notes.
    /// </summary>
    private static void WriteInstructionsSheet(XLWorkbook wb, string? contaDestino)
    {
        var ws = wb.AddWorksheet(SheetInstrucoes);

        ws.Cell(1, 1).Value = "Como preencher este ficheiro";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;

        // With no account name the text refers to whatever account is selected at import time;
        // otherwise it names the account.
        ws.Cell(2, 1).Value = contaDestino is null
            ? "Preencha a folha \"Movimentos\". Ao importar, os movimentos entram na conta que estiver selecionada no ecrã Movimentos."
            : $"Preencha a folha \"Movimentos\". Ao importar, os movimentos entram na conta \"{contaDestino}\" — é a conta que estava selecionada quando gerou este modelo.";

        // Uma linha por coluna — o cabeçalho é a linha 1 da folha Movimentos
        ws.Cell(4, 1).Value = "Coluna";
        ws.Cell(4, 2).Value = "Obrigatória";
        ws.Cell(4, 3).Value = "Como preencher";
        ws.Range(4, 1, 4, 3).Style.Font.Bold = true;

        (string Col, string Req, string Como)[] colunas =
        [
            ("Data*", "Sim", "Uma data, por exemplo 2026-07-11 (ano-mês-dia)."),
            ("Tipo*", "Sim", "Entrada ou Saida (dinheiro que entra ou que sai da conta)."),
            ("Valor*", "Sim", "Um número maior que zero. Sem sinal: o sinal vem do Tipo."),
            ("Descricao*", "Sim", "Não pode ficar vazia. Ex.: Continente, Ordenado, Renda."),
            ("Categorizacao", "Não", "Copie da folha \"Categorias\", coluna \"Copiar e Colar em Categorizacao\"."),
            ("Notas", "Não", "Texto livre."),
        ];
        // The six column descriptions fill rows 5 to 10, leaving r at 11.
        int r = 5;
        foreach (var (col, req, como) in colunas)
        {
            ws.Cell(r, 1).Value = col;
            ws.Cell(r, 2).Value = req;
            ws.Cell(r, 3).Value = como;
            r++;
        }

        // Skips one blank row, so the "Notas finais" heading lands on row 12 and the four notes on
        // rows 13 to 16.
        r++;
        ws.Cell(r, 1).Value = "Notas finais";
        ws.Cell(r, 1).Style.Font.Bold = true;
        r++;
        ws.Cell(r, 1).Value = "As colunas marcadas com * são de preenchimento obrigatório: se faltarem, a linha não é importada.";
        r++;
        ws.Cell(r, 1).Value = "Uma linha com categoria desconhecida é importada na mesma, mas sem categoria.";
        r++;
        ws.Cell(r, 1).Value = "Guarde o ficheiro em Excel (.xlsx) e importe-o diretamente na app: não precisa de o converter.";
        r++;
        ws.Cell(r, 1).Value = "As folhas \"Categorias\" e \"Instruções\" são só de apoio — a importação lê apenas a folha \"Movimentos\".";

        // Fixed widths are used because the help text in column 3 is long.
        ws.Column(1).Width = 16;
        ws.Column(2).Width = 12;
        ws.Column(3).Width = 80;
    }

    /// <summary>
    /// Counts non-header, non-blank rows without validating them, so the count can exceed what
    /// import later accepts; HasConta tells the caller whether a destination account is needed.
    /// </summary>
    public async Task<ImportPreview> PreviewImportAsync(
        string sourcePath, CancellationToken ct = default)
    {
        var rows = await ReadRowsAsync(sourcePath, ct);
        var layout = DetectLayout(rows);
        // The indexed Where passes the position, so only row 0 can count as a header.
        var count  = rows.Where((r, i) => !IsHeader(r, i) && !IsBlank(r)).Count();
        return new ImportPreview(count, layout.HasConta);
    }

    /// <summary>
    /// Only the .xlsx extension goes to ClosedXML; any other file is parsed as CSV.
    /// </summary>
    private static bool IsExcel(string path)
        => Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Le o ficheiro (CSV ou XLSX) e devolve as linhas como
    /// matriz de strings, ja no layout de CSV — resto da pipeline fica inalterada.
    /// </summary>
    private static async Task<List<string[]>> ReadRowsAsync(string path, CancellationToken ct)
    {
        if (IsExcel(path))
            return ReadExcelRows(path);
        var lines = await File.ReadAllLinesAsync(path, ct);
        // Um campo entre aspas pode ter quebras de linha (notas exportadas): a linha continua até as aspas fecharem.
        var registos = new List<string>();
        foreach (var line in lines)
        {
            // An odd number of quotes means a quoted field is still open, so the next line joins
            // it after a "\n"; an escaped "" adds two quotes and keeps the parity. For example, a
            // record ending in ";\"a" has one quote, so the following line is appended.
            if (registos.Count > 0 && registos[^1].Count(c => c == '"') % 2 == 1) registos[^1] += "\n" + line;
            else registos.Add(line);
        }
        // Each rejoined record is split into fields; an empty file gives an empty list.
        return registos.Select(ParseCsvLine).ToList();
    }

    /// <summary>
    /// Le a folha de movimentos do XLSX. Datas e valores sao convertidos para o
    /// mesmo texto que o CSV ja tratava (yyyy-MM-dd, numero em pt-PT), e o resto
    /// da pipeline (parse, preview e import) fica inalterado.
    /// </summary>
    private static List<string[]> ReadExcelRows(string path)
    {
        using var wb = new XLWorkbook(path);
        // A folha do modelo e "Movimentos"; se nao existir, usa a primeira
        var ws = wb.Worksheets.FirstOrDefault(w => w.Name.Equals(SheetMovimentos, StringComparison.OrdinalIgnoreCase))
                   ?? wb.Worksheet(1);

        var lastRow = ws.LastRowUsed();
        var lastCol = ws.LastColumnUsed();
        // An empty sheet returns no rows, and import then reports "Ficheiro vazio.".
        if (lastRow is null || lastCol is null)
            return [];

        // Every row gets the width of the widest used column, and empty cells become "", so Excel
        // rows are never shorter than the header.
        int colCount = lastCol.ColumnNumber();
        var rows = new List<string[]>(lastRow.RowNumber());
        // Reading starts at row 1 whatever the first used row is, so a header is only detected in
        // row 1; blank rows in between are kept and later skipped by IsBlank.
        for (int r = 1; r <= lastRow.RowNumber(); r++)
        {
            var values = new string[colCount];
            for (int c = 1; c <= colCount; c++)
                values[c - 1] = CellText(ws.Cell(r, c));
            rows.Add(values);
        }
        return rows;
    }

    /// <summary>Converte uma celula Excel no texto que a pipeline espera.</summary>
    private static string CellText(IXLCell cell)
    {
        switch (cell.DataType)
        {
            case XLDataType.DateTime:
                // Date cells become the same text the CSV export writes.
                return cell.GetDateTime().ToString("yyyy-MM-dd");
            case XLDataType.Number:
                // A number such as 12.5 becomes "12,5", which decimal.TryParse reads back with
                // PtPt; a date stored as a plain number arrives here as its serial and is handled
                // by TryParseData.
                return cell.GetDouble().ToString(PtPt);
            default:
                return cell.GetString().Trim();
        }
    }

    /// <summary>Aceita ano-mes-dia ou numero de serie de data Excel (20000-100000).</summary>
    private static bool TryParseData(string texto, out DateOnly data)
    {
        if (DateOnly.TryParseExact(texto, "yyyy-MM-dd", out data))
            return true;
        // Numbers outside 20000–100000 fail, so a small amount typed in the date column is
        // rejected rather than read as a date.
        if (double.TryParse(texto, System.Globalization.NumberStyles.Number, PtPt, out var d)
            && d >= 20000 && d <= 100000)
        {
            data = DateOnly.FromDateTime(DateTime.FromOADate(d));
            return true;
        }
        data = default;
        return false;
    }

    /// <summary>Linhas totalmente em branco saltam a enumeração (sem contar como erro).</summary>
    private static bool IsBlank(string[] row)
        => row.All(string.IsNullOrWhiteSpace);

    /// <summary>
    /// Matches both "Data" and the template's "Data*"; a first row that begins with a date does not
    /// match and is imported as data.
    /// </summary>
    private static bool IsHeader(string[] row, int index)
        => index == 0 && row.Length > 0 && row[0].StartsWith("Data", StringComparison.OrdinalIgnoreCase);

    /// <summary>Posição de cada campo segundo o ficheiro: com ou sem coluna "Conta" e "Saldo" (a da exportação).</summary>
    private static CsvLayout DetectLayout(List<string[]> rows)
    {
        // Without a header, the layout with "Conta" and without "Saldo" is assumed.
        if (rows.Count == 0 || !IsHeader(rows[0], 0))
            return new CsvLayout(true); // sem cabeçalho: presume o layout com "Conta"
        // O modelo Excel marca colunas obrigatórias com asterisco no header
        var cols = rows[0].Select(c => c.Trim().TrimEnd('*'))
                          .ToArray();
        return new CsvLayout(cols.Any(c => c.Equals("Conta", StringComparison.OrdinalIgnoreCase)),
            cols.Any(c => c.Equals("Saldo", StringComparison.OrdinalIgnoreCase)));
    }

    public async Task<ImportReport> ImportMovementsAsync(
        string sourcePath, int? defaultAccountId = null, CancellationToken ct = default)
    {
        var rows = await ReadRowsAsync(sourcePath, ct);
        if (rows.Count == 0)
            return new ImportReport(0, 0, ["Ficheiro vazio."]);

        var layout = DetectLayout(rows);
        // A file with no Conta column and no default account is rejected before the database is
        // opened.
        if (!layout.HasConta && defaultAccountId == null)
            return new ImportReport(0, 0,
                ["O ficheiro não tem coluna \"Conta\" e não foi indicada a conta de destino."]);

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Account names are matched case-insensitively after trimming the cell.
        var contas = await db.Accounts.AsNoTracking()
            .ToDictionaryAsync(a => a.Nome, a => a.Id, StringComparer.OrdinalIgnoreCase, ct);
        var subs = await db.Subcategories.AsNoTracking()
            .Include(s => s.Category)
            .Where(s => s.Ativa && s.Category.Ativa)
            .ToListAsync(ct);
        // Chave sem espaços em volta do ">"
        var subLookup = subs.ToDictionary(
            s => $"{s.Category.Nome}>{s.Nome}",
            s => s.Id,
            StringComparer.OrdinalIgnoreCase);

        int imported = 0, skipped = 0;
        var errors = new List<string>();

        // i + 1 in the messages is the 1-based record number, which equals the file line as long
        // as no quoted field spans lines.
        for (int i = 0; i < rows.Count; i++)
        {
            var cols = rows[i];
            // Header and blank rows are skipped without being counted as skipped or as errors.
            if (IsHeader(cols, i) || IsBlank(cols)) continue;
            // MinCampos is the Descricao index plus one, so every required field exists past this
            // check; with the export layout a row needs 6 fields.
            if (cols.Length < layout.MinCampos)
            {
                skipped++;
                errors.Add($"Linha {i + 1}: poucos campos.");
                continue;
            }

            if (!TryParseData(cols[layout.Data], out var data))
            {
                skipped++;
                errors.Add($"Linha {i + 1}: data inválida \"{cols[layout.Data]}\".");
                continue;
            }

            // Conta: da coluna do ficheiro (por nome), senão a conta de destino indicada.
            int accountId;
            if (layout.HasConta)
            {
                if (!contas.TryGetValue(cols[layout.Conta].Trim(), out accountId))
                {
                    skipped++;
                    errors.Add($"Linha {i + 1}: conta \"{cols[layout.Conta]}\" não existe.");
                    continue;
                }
            }
            else
            {
                // Cannot be null here, because the early return above covers a missing Conta
                // column with no default account.
                accountId = defaultAccountId!.Value;
            }

            // A exportação escreve "Saída", com acento.
            if (!Enum.TryParse<TipoMovimento>(cols[layout.Tipo].Trim().Replace('í', 'i'), ignoreCase: true, out var tipo)
                || tipo is not (TipoMovimento.Entrada or TipoMovimento.Saida))
            {
                // Reached when the text is neither an enum name nor a value, or names a member
                // other than Entrada or Saida, since TryParse also accepts numeric strings.
                skipped++;
                errors.Add($"Linha {i + 1}: tipo inválido \"{cols[layout.Tipo]}\" (esperado Entrada ou Saida).");
                continue;
            }

            // The amount must be positive because the sign comes from Tipo; NumberStyles.Number
            // also accepts pt-PT thousands separators, as in "1.234,50".
            if (!decimal.TryParse(cols[layout.Valor], System.Globalization.NumberStyles.Number, PtPt, out var valor) || valor <= 0m)
            {
                skipped++;
                errors.Add($"Linha {i + 1}: valor inválido \"{cols[layout.Valor]}\".");
                continue;
            }

            var descricao = cols[layout.Descricao].Trim();
            if (string.IsNullOrEmpty(descricao))
            {
                skipped++;
                errors.Add($"Linha {i + 1}: descrição vazia.");
                continue;
            }

            // Trailing optional columns may be missing in CSV rows, which then import with no
            // category.
            var catRaw = cols.Length > layout.Categorizacao ? cols[layout.Categorizacao].Trim() : "";
            int? subcategoryId = null;
            if (!string.IsNullOrEmpty(catRaw) && catRaw != MultiplosMarker)
            {
                // Formato esperado: "Categoria > Subcategoria" ou "Categoria>Subcategoria"
                var key = catRaw.Replace(" > ", ">", StringComparison.Ordinal);
                // An unknown category adds a message but the row still imports and is not counted
                // as skipped.
                if (subLookup.TryGetValue(key, out var subId))
                    subcategoryId = subId;
                else
                    errors.Add($"Linha {i + 1}: categoria \"{catRaw}\" não encontrada — movimento importado sem categoria.");
            }

            var notasTxt = cols.Length > layout.Notas ? cols[layout.Notas].Trim() : "";

            var movement = new Movement
            {
                AccountId = accountId,
                Data = data,
                Tipo = tipo,
                Valor = valor,
                Descricao = descricao,
                Notas = string.IsNullOrEmpty(notasTxt) ? null : notasTxt,
            };
            db.Movements.Add(movement);
            // Saving now assigns movement.Id before the split refers to it; rows already saved
            // stay saved if a later row throws or the token is cancelled.
            await db.SaveChangesAsync(ct);

            if (subcategoryId is { } sc)
            {
                // One split carries the full amount under the single matched subcategory.
                db.MovementSplits.Add(new MovementSplit
                {
                    MovementId = movement.Id,
                    SubcategoryId = sc,
                    Valor = valor,
                });
                await db.SaveChangesAsync(ct);
            }

            imported++;
        }

        return new ImportReport(imported, skipped, errors);
    }

    /// <summary>
    /// Quotes a field that contains the separator, a quote or a line break, doubling inner quotes:
    /// a"b becomes "a""b"; ParseCsvLine reverses this.
    /// </summary>
    private static string Escape(string s)
    {
        if (s.Contains(';') || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, "" yields one literal quote; a single quote closes the quoted
                    // section.
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuotes = false;
                }
                else current.Append(c);
            }
            else
            {
                // A quote outside a quoted section opens one wherever it appears in the field.
                if (c == '"') inQuotes = true;
                else if (c == ';') { result.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
        }
        // The last field is always added, so an empty line gives one empty field and ";" gives
        // two.
        result.Add(current.ToString());
        return result.ToArray();
    }

    /// <summary>Posição das colunas no ficheiro importado: com "Conta" (Data, Conta, Tipo, Valor,
    /// Descricao, Categorizacao, Notas) ou sem "Conta" (a conta de destino vem de fora); a coluna
    /// "Saldo" da exportação, depois de Valor, é saltada.</summary>
    private sealed record CsvLayout(bool HasConta, bool HasSaldo = false)
    {
        /// <summary>
        /// The Saldo offset only shifts the columns after Valor, because the export places Saldo
        /// right after it.
        /// </summary>
        private int Saldo => HasSaldo ? 1 : 0;
        public int Data => 0;
        /// <summary>
        /// Read only when HasConta is true; without it, index 1 holds Tipo.
        /// </summary>
        public int Conta => 1; // só existe se HasConta
        public int Tipo => HasConta ? 2 : 1;
        public int Valor => HasConta ? 3 : 2;
        public int Descricao => (HasConta ? 4 : 3) + Saldo;
        public int Categorizacao => (HasConta ? 5 : 4) + Saldo;
        public int Notas => (HasConta ? 6 : 5) + Saldo;
        /// <summary>
        /// With Conta and Saldo this is 6, so indexes 0 to 5 (through Descricao) are present;
        /// Categorizacao and Notas are checked separately at their use.
        /// </summary>
        public int MinCampos => (HasConta ? 5 : 4) + Saldo; // Categorização/Notas tratadas com bounds-check
    }
}
