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

namespace DevExpress.XtraPrinting
{
    internal static class Exporter
    {
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        static List<Page> PagesOf(PrintingSystem ps) => ps.Pages.Count > 0 ? ps.Pages.ToList() : new List<Page> { new Page(850, 1100) };

        static void Write(Stream s, byte[] bytes) { s.Write(bytes, 0, bytes.Length); }

        static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>The pages as a table: a row per line of text, a column per distinct brick edge (gaps give empty columns).</summary>
        internal static List<string[]> Table(IEnumerable<Page> pages, bool skipEmptyColumns, bool skipEmptyRows)
        {
            var rows = pages.SelectMany(p => p.Bricks.GroupBy(b => Math.Round(b.Y)).OrderBy(g => g.Key).Select(g => g.OrderBy(b => b.X).ToList())).ToList();
            var edges = rows.SelectMany(r => r.SelectMany(b => new[] { Math.Round(b.X, 1), Math.Round(b.X + b.Width, 1) })).Distinct().OrderBy(e => e).ToList();
            var count = Math.Max(1, edges.Count - 1);
            var table = rows.Select(r =>
            {
                var cells = Enumerable.Repeat("", count).ToArray();
                foreach (var b in r)
                {
                    var i = Math.Min(count - 1, Math.Max(0, edges.IndexOf(Math.Round(b.X, 1))));
                    cells[i] = (cells[i] + " " + b.Text).Trim();
                }
                return cells;
            }).ToList();
            if (skipEmptyColumns)
            {
                var keep = Enumerable.Range(0, count).Where(i => table.Any(r => r[i].Length > 0)).ToList();
                table = table.Select(r => keep.Select(i => r[i]).ToArray()).ToList();
            }
            return skipEmptyRows ? table.Where(r => r.Any(c => c.Length > 0)).ToList() : table;
        }

        static bool Number(string s, out decimal d) =>
            decimal.TryParse(s.Trim(), NumberStyles.Number | NumberStyles.AllowParentheses | NumberStyles.AllowCurrencySymbol, CultureInfo.CurrentCulture, out d);

        /// <summary>Text or CSV: cells joined by the separator (quoted when they hold it and quoting is on); in Value mode numbers are plain.</summary>
        internal static void Text(PrintingSystem ps, TextExportOptionsBase o, Stream s)
        {
            var csv = o as CsvExportOptions;
            var sep = o.Separator ?? "";
            var text = new StringBuilder();
            foreach (var row in Table(ps.Pages, csv?.SkipEmptyColumns ?? false, csv?.SkipEmptyRows ?? false))
                text.Append(string.Join(sep, row.Select(c =>
                {
                    decimal d;
                    if (o.TextExportMode == TextExportMode.Value && Number(c, out d)) return d.ToString(CultureInfo.InvariantCulture);
                    var quote = o.QuoteStringsWithSeparators && ((sep.Length > 0 && c.Contains(sep)) || c.Contains("\"") || c.Contains("\n"));
                    return quote ? "\"" + c.Replace("\"", "\"\"") + "\"" : c;
                }))).Append("\r\n");
            var enc = o.Encoding ?? Encoding.UTF8;
            Write(s, enc.GetPreamble().Concat(enc.GetBytes(text.ToString())).ToArray());
        }

        /// <summary>XLSX: a zip holding a workbook of one sheet of inline strings and (Value mode) numbers.</summary>
        internal static void Xlsx(PrintingSystem ps, XlExportOptionsBase o, Stream s)
        {
            const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main",
                rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", pkg = "http://schemas.openxmlformats.org/package/2006/", ct = "application/vnd.openxmlformats-";
            var sheet = new StringBuilder(head + "<worksheet xmlns=\"" + main + "\"><sheetData>");
            var table = Table(ps.Pages, false, true);
            for (var r = 0; r < table.Count; r++)
            {
                sheet.Append("<row r=\"" + (r + 1) + "\">");
                for (var c = 0; c < table[r].Length; c++)
                {
                    decimal d;
                    var cell = "<c r=\"" + Column(c) + (r + 1) + "\"";
                    if (table[r][c].Length == 0) continue;
                    if (o.TextExportMode == TextExportMode.Value && Number(table[r][c], out d)) sheet.Append(cell + "><v>" + d.ToString(CultureInfo.InvariantCulture) + "</v></c>");
                    else sheet.Append(cell + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Xml(table[r][c]) + "</t></is></c>");
                }
                sheet.Append("</row>");
            }
            Func<string, string, string> relation = (type, target) =>
                head + "<Relationships xmlns=\"" + pkg + "relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/" + type + "\" Target=\"" + target + "\"/></Relationships>";
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = head + "<Types xmlns=\"" + pkg + "content-types\"><Default Extension=\"rels\" ContentType=\"" + ct + "package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"" + ct + "officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"" + ct + "officedocument.spreadsheetml.worksheet+xml\"/></Types>",
                ["_rels/.rels"] = relation("officeDocument", "xl/workbook.xml"),
                ["xl/workbook.xml"] = head + "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + rel + "\"><sheets><sheet name=\"" +
                    Xml(new string((string.IsNullOrEmpty(o.SheetName) ? "Sheet" : o.SheetName).Take(31).ToArray())) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = relation("worksheet", "worksheets/sheet1.xml"),
                ["xl/worksheets/sheet1.xml"] = sheet.Append("</sheetData></worksheet>").ToString()
            };
            using (var zip = new ZipArchive(s, ZipArchiveMode.Create, true))
                foreach (var part in parts)
                    using (var entry = zip.CreateEntry(part.Key).Open()) Write(entry, new UTF8Encoding(false).GetBytes(part.Value));
        }

        static string Column(int c)
        {
            var name = "";
            for (c++; c > 0; c = (c - 1) / 26) name = (char)('A' + (c - 1) % 26) + name;
            return name;
        }

        static string Xml(string text) => System.Security.SecurityElement.Escape(new string(text.Where(ch => ch >= ' ' || ch == '\t' || ch == '\n').ToArray()));

        /// <summary>XLS: a BIFF2 worksheet stream (BOF, LABEL and, in Value mode, NUMBER cells, EOF).</summary>
        internal static void Xls(PrintingSystem ps, XlExportOptionsBase o, Stream s)
        {
            var w = new BinaryWriter(s, Encoding.ASCII, true);
            Action<ushort, byte[]> record = (id, data) => { w.Write(id); w.Write((ushort)data.Length); w.Write(data); };
            record(0x0009, new byte[] { 2, 0, 0x10, 0 });
            var table = Table(ps.Pages, false, true);
            for (var r = 0; r < Math.Min(table.Count, 16384); r++)
                for (var c = 0; c < Math.Min(table[r].Length, 256); c++)
                {
                    var text = table[r][c];
                    var cell = new byte[] { (byte)r, (byte)(r >> 8), (byte)c, 0, 0, 0, 0 };
                    decimal d;
                    if (text.Length == 0) continue;
                    if (o.TextExportMode == TextExportMode.Value && Number(text, out d)) record(0x0003, cell.Concat(BitConverter.GetBytes((double)d)).ToArray());
                    else
                    {
                        var bytes = Ansi.GetBytes(new string(text.Take(255).ToArray()));
                        record(0x0004, cell.Concat(new[] { (byte)bytes.Length }).Concat(bytes).ToArray());
                    }
                }
            record(0x000A, new byte[0]);
            w.Flush();
        }

        /// <summary>PDF 1.4: one page per document page, each brick's text in Helvetica at its place.</summary>
        internal static void Pdf(PrintingSystem ps, PdfExportOptions o, Stream s)
        {
            var pages = PagesOf(ps);
            var info = o.DocumentOptions;
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, k) => (5 + 2 * k) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Title " + PdfString(info.Title ?? ps.DocumentName) + " /Author " + PdfString(info.Author) + " /Subject " + PdfString(info.Subject) +
                " /Keywords " + PdfString(info.Keywords) + " /Creator " + PdfString(info.Application) + " >>"
            };
            foreach (var page in pages)
            {
                float h = page.Height * 0.72f;
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(page.Width * 0.72f) + " " + N(h) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                var content = new StringBuilder();
                foreach (var b in page.Bricks.Where(b => !string.IsNullOrEmpty(b.Text)))
                {
                    var width = b.Text.Length * 4f; // 8 pt Helvetica, about half an em a character
                    var x = b.Align == "right" ? (b.X + b.Width) * 0.72f - width : b.Align == "center" ? (b.X + b.Width / 2) * 0.72f - width / 2 : b.X * 0.72f;
                    content.Append("BT /F1 8 Tf 1 0 0 1 " + N(x) + " " + N(h - b.Y * 0.72f - 8) + " Tm " + PdfString(b.Text) + " Tj ET\n");
                }
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (var off in offsets) pdf.Append(off.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R /Info 4 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Write(s, Encoding.ASCII.GetBytes(pdf.ToString())); // all ASCII: PdfString escapes the rest
        }

        static string PdfString(string text)
        {
            var sb = new StringBuilder("(");
            foreach (var b in Ansi.GetBytes(text ?? ""))
                sb.Append(b == '(' || b == ')' || b == '\\' ? "\\" + (char)b : b < 32 || b > 126 ? "\\" + Convert.ToString(b, 8).PadLeft(3, '0') : ((char)b).ToString());
            return sb.Append(')').ToString();
        }

        /// <summary>Image: a blank (white) picture of the first page's size in the asked format.</summary>
        internal static void Image(PrintingSystem ps, ImageExportOptions o, Stream s)
        {
            var page = PagesOf(ps)[0];
            var dpi = o.Resolution > 0 ? o.Resolution : 96;
            using (var bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(page.Width * dpi / 100f)), Math.Max(1, (int)Math.Ceiling(page.Height * dpi / 100f))))
            {
                bmp.SetResolution(dpi, dpi);
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                bmp.Save(s, o.Format ?? System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>RTF: a paragraph per line with cells split by tabs, a page break between pages.</summary>
        internal static void Rtf(PrintingSystem ps, Stream s)
        {
            var pages = PagesOf(ps);
            var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fswiss Arial;}}\paperw" + (int)(pages[0].Width * 14.4) + @"\paperh" + (int)(pages[0].Height * 14.4) + @"\f0\fs18" + "\n");
            rtf.Append(string.Join(@"\page" + "\n", pages.Select(p => string.Concat(Table(new[] { p }, true, true).Select(row =>
                string.Join(@"\tab ", row.Select(c => string.Concat(c.Select(ch => ch == '\\' || ch == '{' || ch == '}' ? "\\" + ch : ch > 126 || ch < 32 ? @"\u" + (short)ch + "?" : ch.ToString())))) + @"\par" + "\n")))));
            Write(s, Encoding.ASCII.GetBytes(rtf.Append("}").ToString()));
        }

        /// <summary>The pages as absolutely placed HTML blocks (also what the web viewers show).</summary>
        internal static string PagesHtml(IEnumerable<Page> pages)
        {
            Func<float, string> px = v => N(v * 0.96f) + "px";
            return string.Concat(pages.Select(p => "<div class=\"dx-page\" style=\"position:relative;width:" + px(p.Width) + ";height:" + px(p.Height) +
                ";margin:8px auto;background:#fff;border:1px solid #999;overflow:hidden;font:11px Arial,sans-serif\">" +
                string.Concat(p.Bricks.Select(b => "<div style=\"position:absolute;left:" + px(b.X) + ";top:" + px(b.Y) + ";width:" + px(b.Width) + ";height:" + px(b.Height) +
                    ";text-align:" + b.Align + ";white-space:nowrap;overflow:hidden\">" + WebUtility.HtmlEncode(b.Text ?? "") + "</div>")) + "</div>\n"));
        }

        static string HtmlDocument(PrintingSystem ps, HtmlExportOptions o) =>
            "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(string.IsNullOrEmpty(o.Title) ? ps.DocumentName : o.Title) +
            "</title></head><body style=\"background:#eee\">\n" + PagesHtml(PagesOf(ps)) + "</body></html>\n";

        internal static void Html(PrintingSystem ps, HtmlExportOptions o, Stream s) { Write(s, new UTF8Encoding(false).GetBytes(HtmlDocument(ps, o))); }

        /// <summary>MHT: a MIME multipart/related message with the HTML document as its one part.</summary>
        internal static void Mht(PrintingSystem ps, MhtExportOptions o, Stream s)
        {
            const string boundary = "----=_NextPart_DXStandIn";
            Write(s, Encoding.ASCII.GetBytes("MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"" + boundary + "\"; type=\"text/html\"\r\n\r\n--" + boundary +
                "\r\nContent-Type: text/html; charset=\"utf-8\"\r\nContent-Transfer-Encoding: base64\r\nContent-Location: file:///report.htm\r\n\r\n" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(HtmlDocument(ps, o)), Base64FormattingOptions.InsertLineBreaks) + "\r\n\r\n--" + boundary + "--\r\n"));
        }
    }
}
