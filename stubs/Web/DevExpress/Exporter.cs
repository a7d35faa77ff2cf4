// Stand-in for DevExpress's export engines (PDF, XLSX, XLS, image, text, CSV, RTF, HTML, MHT): each writes the document's text in the format's plainest valid form.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace DevExpress.XtraPrinting;

static class Exporter
{
    static readonly Encoding Ansi = Encoding.GetEncoding(1252), Utf8 = new UTF8Encoding(false);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static List<Page> PagesOf(PrintingSystem ps) => ps.Pages.Count > 0 ? ps.Pages : new List<Page> { new Page(850, 1100) };
    static void Write(Stream s, string text, Encoding e = null) { var b = (e ?? Encoding.ASCII).GetBytes(text); s.Write(b, 0, b.Length); }
    static string N(float v) => v.ToString("0.##", Inv);

    // The pages' text as a table: a row per line, a column per distinct brick edge (gaps give empty columns).
    static List<string[]> Table(IEnumerable<Page> pages, bool skipEmptyColumns = false, bool skipEmptyRows = true)
    {
        // Only the bricks' text reaches the tabular formats, placed in rows by rounded Y and in
        // columns by X edges; the fonts, borders, colors and images that DevExpress exports are
        // dropped.
        var rows = pages.SelectMany(p => p.Bricks.GroupBy(b => Math.Round(b.Y)).OrderBy(g => g.Key).Select(g => g.OrderBy(b => b.X).ToList())).ToList();
        var edges = rows.SelectMany(r => r.SelectMany(b => new[] { Math.Round(b.X, 1), Math.Round(b.X + b.Width, 1) })).Distinct().OrderBy(e => e).ToList();
        var count = Math.Max(1, edges.Count - 1);
        var table = rows.Select(r =>
        {
            var cells = Enumerable.Repeat("", count).ToArray();
            foreach (var b in r)
            {
                var i = Math.Min(count - 1, edges.IndexOf(Math.Round(b.X, 1)));
                cells[i] = (cells[i] + " " + b.Text).Trim();
            }
            return cells;
        }).ToList();
        var keep = Enumerable.Range(0, count).Where(i => !skipEmptyColumns || table.Any(r => r[i].Length > 0)).ToList();
        return table.Select(r => keep.Select(i => r[i]).ToArray()).Where(r => !skipEmptyRows || r.Any(c => c.Length > 0)).ToList();
    }

    // A cell's number in Value mode, else null.
    static decimal? Number(string s, TextExportMode mode) =>
        mode == TextExportMode.Value && decimal.TryParse(s.Trim(), NumberStyles.Number | NumberStyles.AllowParentheses | NumberStyles.AllowCurrencySymbol, CultureInfo.CurrentCulture, out var d) ? d : null;

    internal static void Text(PrintingSystem ps, TextExportOptions o, Stream s)
    {
        var csv = o as CsvExportOptions;
        var sep = o.Separator ?? "";
        var enc = o.Encoding ?? Encoding.UTF8;
        s.Write(enc.GetPreamble(), 0, enc.GetPreamble().Length);
        Write(s, string.Concat(Table(ps.Pages, csv?.SkipEmptyColumns ?? false, csv != null).Select(row => string.Join(sep, row.Select(c => Number(c, o.TextExportMode)?.ToString(Inv) ??
            (csv != null && (sep.Length > 0 && c.Contains(sep) || c.Contains("\"") || c.Contains("\n")) ? "\"" + c.Replace("\"", "\"\"") + "\"" : c))) + "\r\n")), enc);
    }

    // XLSX: a zip holding a workbook of one sheet of inline strings and (Value mode) numbers.
    internal static void Xlsx(PrintingSystem ps, Stream s)
    {
        const string head = """<?xml version="1.0" encoding="UTF-8"?>""", org = "http://schemas.openxmlformats.org/", main = org + "spreadsheetml/2006/main",
            rel = org + "officeDocument/2006/relationships", ct = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
        var rows = Table(ps.Pages).Select((row, r) => $"""<row r="{r + 1}">""" + string.Concat(row.Select((t, c) => t.Length == 0 ? "" : $"<c r=\"{Column(c)}{r + 1}\"" +
            (Number(t, ps.ExportOptions.Xlsx.TextExportMode) is decimal d ? $"><v>{d.ToString(Inv)}</v></c>" : $""" t="inlineStr"><is><t>{Escape(t)}</t></is></c>"""))) + "</row>");
        string Relation(string type, string target) =>
            head + $"""<Relationships xmlns="{org}package/2006/relationships"><Relationship Id="rId1" Type="{rel}/{type}" Target="{target}"/></Relationships>""";
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = head + $"""<Types xmlns="{org}package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>""" +
                $"""<Override PartName="/xl/workbook.xml" ContentType="{ct}sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="{ct}worksheet+xml"/></Types>""",
            ["_rels/.rels"] = Relation("officeDocument", "xl/workbook.xml"),
            ["xl/workbook.xml"] = head + $"""<workbook xmlns="{main}" xmlns:r="{rel}"><sheets><sheet name="Sheet" sheetId="1" r:id="rId1"/></sheets></workbook>""",
            ["xl/_rels/workbook.xml.rels"] = Relation("worksheet", "worksheets/sheet1.xml"),
            ["xl/worksheets/sheet1.xml"] = head + $"""<worksheet xmlns="{main}"><sheetData>{string.Concat(rows)}</sheetData></worksheet>"""
        };
        using (var zip = new ZipArchive(s, ZipArchiveMode.Create, true))
            foreach (var part in parts)
                using (var entry = zip.CreateEntry(part.Key).Open()) Write(entry, part.Value, Utf8);
    }

    static string Column(int c) => (c >= 26 ? Column(c / 26 - 1) : "") + (char)('A' + c % 26);

    static string Escape(string text) => System.Security.SecurityElement.Escape(new string(text.Where(ch => ch >= ' ' || ch == '\t' || ch == '\n').ToArray()));

    // XLS: a BIFF2 worksheet stream (BOF, LABEL and, in Value mode, NUMBER cells, EOF).
    internal static void Xls(PrintingSystem ps, Stream s)
    {
        // Writes BIFF2 records, capped at 16384 rows, 256 columns and 255 characters a cell, where
        // DevExpress XLS export writes the Excel 97-2003 format.
        var w = new BinaryWriter(s, Encoding.ASCII, true);
        void Record(ushort id, IEnumerable<byte> data) { var b = data.ToArray(); w.Write(id); w.Write((ushort)b.Length); w.Write(b); }
        Record(9, new byte[] { 2, 0, 0x10, 0 });
        var table = Table(ps.Pages).Take(16384).ToList();
        for (var r = 0; r < table.Count; r++)
            for (var c = 0; c < Math.Min(table[r].Length, 256); c++)
            {
                var cell = new byte[] { (byte)r, (byte)(r >> 8), (byte)c, 0, 0, 0, 0 };
                var bytes = Ansi.GetBytes(new string(table[r][c].Take(255).ToArray()));
                if (bytes.Length == 0) continue;
                if (Number(table[r][c], ps.ExportOptions.Xls.TextExportMode) is decimal d) Record(3, cell.Concat(BitConverter.GetBytes((double)d)));
                else Record(4, cell.Concat(new[] { (byte)bytes.Length }).Concat(bytes));
            }
        Record(10, new byte[0]);
        w.Flush();
    }

    // PDF 1.4: a page per document page, each brick's text in 8 pt Helvetica at its place.
    internal static void Pdf(PrintingSystem ps, Stream s)
    {
        // The text width used for right and center alignment is guessed at 4 points a character
        // rather than measured, and no lines, images or embedded fonts are written, unlike
        // DevExpress PDF export, which draws the bricks' graphics and can embed fonts.
        var pages = PagesOf(ps);
        var info = ps.ExportOptions.Pdf.DocumentOptions;
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((p, k) => 5 + 2 * k + " 0 R"))}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Title {PdfString(info.Title ?? ps.DocumentName)} /Author {PdfString(info.Author)} /Subject {PdfString(info.Subject)} >>"
        };
        foreach (var page in pages)
        {
            float h = page.Height * 0.72f;
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(page.Width * 0.72f)} {N(h)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            var content = string.Concat(page.Bricks.Where(b => !string.IsNullOrEmpty(b.Text)).Select(b =>
            {
                var width = b.Text.Length * 4f; // about half an em a character
                var x = b.Align == "right" ? (b.X + b.Width) * 0.72f - width : b.Align == "center" ? (b.X + b.Width / 2) * 0.72f - width / 2 : b.X * 0.72f;
                return $"BT /F1 8 Tf 1 0 0 1 {N(x)} {N(h - b.Y * 0.72f - 8)} Tm {PdfString(b.Text)} Tj ET\n";
            }));
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = objects.Select((o, i) => { var at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
        var xref = pdf.Length;
        Write(s, $"{pdf}xref\n0 {objects.Count + 1}\n0000000000 65535 f \n{string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n"))}" +
            $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 4 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }

    // A PDF string in WinAnsi, non-ASCII bytes escaped, so the whole file stays ASCII.
    static string PdfString(string text) => "(" + string.Concat(Ansi.GetBytes(text ?? "").Select(b =>
        b == '(' || b == ')' || b == '\\' ? "\\" + (char)b : b < 32 || b > 126 ? "\\" + Convert.ToString(b, 8).PadLeft(3, '0') : ((char)b).ToString())) + ")";

    // Image: the first page at 96 dpi, black on white, each brick's text at its place and width as the HTML page sets it.
    internal static void Image(PrintingSystem ps, Stream s)
    {
        var page = PagesOf(ps)[0];
        using (var bmp = new Bitmap((int)Math.Ceiling(page.Width * 96 / 100), (int)Math.Ceiling(page.Height * 96 / 100)))
        {
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("Arial", 11, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                foreach (var b in page.Bricks)
                    using (var format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = b.Align == "right" ? StringAlignment.Far : b.Align == "center" ? StringAlignment.Center : StringAlignment.Near })
                        g.DrawString(b.Text, font, Brushes.Black, new RectangleF(b.X * 0.96f, b.Y * 0.96f, b.Width * 0.96f, b.Height * 0.96f), format);
            }
            bmp.Save(s, ps.ExportOptions.Image.Format);
        }
    }

    // RTF: a paragraph per line with cells split by tabs, a page break between pages.
    internal static void Rtf(PrintingSystem ps, Stream s)
    {
        var pages = PagesOf(ps);
        Write(s, @"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fswiss Arial;}}\paperw" + (int)(pages[0].Width * 14.4) + @"\paperh" + (int)(pages[0].Height * 14.4) + @"\f0\fs18" + "\n" +
            string.Join("\\page\n", pages.Select(p => string.Concat(Table(new[] { p }, true).Select(row => string.Join(@"\tab ", row.Select(c => string.Concat(c.Select(ch =>
                ch == '\\' || ch == '{' || ch == '}' ? "\\" + ch : ch > 126 || ch < 32 ? @"\u" + (short)ch + "?" : ch.ToString())))) + "\\par\n")))) + "}");
    }

    // The pages as absolutely placed HTML blocks (also what the web viewers show).
    internal static string PagesHtml(IEnumerable<Page> pages)
    {
        string Px(float v) => N(v * 0.96f) + "px";
        return string.Concat(pages.Select(p => $"""<div class="dx-page" style="position:relative;width:{Px(p.Width)};height:{Px(p.Height)};""" +
            """margin:8px auto;background:#fff;border:1px solid #999;overflow:hidden;font:11px Arial,sans-serif">""" +
            string.Concat(p.Bricks.Select(b => $"""<div style="position:absolute;left:{Px(b.X)};top:{Px(b.Y)};width:{Px(b.Width)};height:{Px(b.Height)};""" +
                $"""text-align:{b.Align};white-space:nowrap;overflow:hidden">{WebUtility.HtmlEncode(b.Text)}</div>""")) + "</div>\n"));
    }

    static string HtmlDocument(PrintingSystem ps) =>
        $"""<!DOCTYPE html>{"\n"}<html><head><meta charset="utf-8"><title>{WebUtility.HtmlEncode(ps.DocumentName)}</title></head><body style="background:#eee">{"\n"}{PagesHtml(PagesOf(ps))}</body></html>{"\n"}""";

    internal static void Html(PrintingSystem ps, Stream s) => Write(s, HtmlDocument(ps), Utf8);

    // MHT: a MIME multipart/related message with the HTML document as its one part.
    internal static void Mht(PrintingSystem ps, Stream s)
    {
        const string boundary = "----=_NextPart_DXStandIn";
        Write(s, $"MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"{boundary}\"; type=\"text/html\"\r\n\r\n--{boundary}\r\nContent-Type: text/html; charset=\"utf-8\"\r\n" +
            $"Content-Transfer-Encoding: base64\r\nContent-Location: file:///report.htm\r\n\r\n{Convert.ToBase64String(Utf8.GetBytes(HtmlDocument(ps)), Base64FormattingOptions.InsertLineBreaks)}\r\n\r\n--{boundary}--\r\n");
    }
}
