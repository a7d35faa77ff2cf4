// Stand-in for DevExpress.XtraPrinting (DevExpress.Printing.Core): the printing system with its pages of text bricks, page settings, export options and PrintingSystemAccessor's page save/load, and DevExpress.Utils.PointFloat. Units are hundredths of an inch.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DevExpress.XtraPrinting
{
    public enum TextExportMode { Value, Text }
    /// <summary>
    /// Only the three top alignments are defined, while the DevExpress TextAlignment enum also has
    /// middle, bottom and justify members, so code naming those will not compile against this stub.
    /// </summary>
    public enum TextAlignment { TopLeft, TopCenter, TopRight }

    // A label's text placed on a page.
    public class Brick
    {
        public string Text;
        public float X, Y, Width, Height;
        public TextAlignment Alignment;
        internal string Align => Alignment == TextAlignment.TopRight ? "right" : Alignment == TextAlignment.TopCenter ? "center" : "left";
    }

    public class Page(float width, float height)
    {
        public float Width = width, Height = height;
        public readonly List<Brick> Bricks = new();
    }

    public class XtraPageSettings
    {
        public bool Landscape;
        public PaperKind PaperKind = PaperKind.Letter;
    }

    /// <summary>
    /// This class only holds pages, settings and options: unlike the DevExpress PrintingSystem, it
    /// has no export or document-building methods of its own.
    /// </summary>
    public class PrintingSystem
    {
        public readonly List<Page> Pages = new();
        public readonly XtraPageSettings PageSettings = new();
        public readonly ExportOptions ExportOptions = new();
        public bool ContinuousPageNumbering;
        public string DocumentName = "";
    }

    /// <summary>
    /// Options exist only for PDF, XLSX, XLS, image, text and CSV, while DevExpress also offers
    /// HTML, RTF and DOCX.
    /// </summary>
    public class ExportOptions
    {
        public readonly PdfExportOptions Pdf = new();
        public readonly XlsxExportOptions Xlsx = new();
        public readonly XlsExportOptions Xls = new();
        public readonly ImageExportOptions Image = new();
        public readonly TextExportOptions Text = new();
        public readonly CsvExportOptions Csv = new();
    }

    public class PdfExportOptions { public readonly PdfDocumentOptions DocumentOptions = new(); }
    public class PdfDocumentOptions { public string Author, Subject, Title; }
    public class XlsxExportOptions { public TextExportMode TextExportMode; }
    public class XlsExportOptions { public TextExportMode TextExportMode; }
    public class ImageExportOptions { public ImageFormat Format = ImageFormat.Png; }

    public class TextExportOptions
    {
        public string Separator = "\t";
        public Encoding Encoding = Encoding.UTF8;
        public TextExportMode TextExportMode = TextExportMode.Text;
    }

    // CSV also quotes cells holding the separator, a quote or a line break, and skips empty rows.
    public class CsvExportOptions : TextExportOptions
    {
        public CsvExportOptions() { Separator = ","; }
        public bool SkipEmptyColumns = true;
    }

    static class Xml
    {
        internal static XAttribute A(string name, object value) => new(name, value ?? "");

        // The stream's XML root; InvalidDataException when it is another one (a layout is not a document and the other way round).
        internal static XElement Root(Stream stream, string name)
        {
            var e = XElement.Load(stream);
            return e.Name == name ? e : throw new InvalidDataException($"<{name}> expected, not <{e.Name}>.");
        }

        internal static T Parse<T>(XElement e, string name) => (T)Enum.Parse(typeof(T), (string)e.Attribute(name));
    }
}

namespace DevExpress.XtraPrinting.InternalAccess
{
    using static Xml;

    // The document as XML: <PrintingSystemDocument> of <Page> of <Brick>.
    public static class PrintingSystemAccessor
    {
        public static void SaveIndependentPages(PrintingSystem ps, Stream stream) => new XElement("PrintingSystemDocument", A("DocumentName", ps.DocumentName),
            A("ContinuousPageNumbering", ps.ContinuousPageNumbering), ps.Pages.Select(p => new XElement("Page", A("Width", p.Width), A("Height", p.Height),
                p.Bricks.Select(b => new XElement("Brick", A("X", b.X), A("Y", b.Y), A("W", b.Width), A("H", b.Height), A("Align", b.Alignment), b.Text ?? ""))))).Save(stream);

        public static void LoadVirtualDocument(PrintingSystem ps, Stream stream)
        {
            var root = Root(stream, "PrintingSystemDocument");
            ps.DocumentName = (string)root.Attribute("DocumentName");
            ps.ContinuousPageNumbering = (bool)root.Attribute("ContinuousPageNumbering");
            ps.Pages.Clear();
            foreach (var p in root.Elements("Page"))
            {
                var page = new Page((float)p.Attribute("Width"), (float)p.Attribute("Height"));
                page.Bricks.AddRange(p.Elements("Brick").Select(b => new Brick
                {
                    Text = b.Value, X = (float)b.Attribute("X"), Y = (float)b.Attribute("Y"), Width = (float)b.Attribute("W"), Height = (float)b.Attribute("H"),
                    Alignment = Parse<TextAlignment>(b, "Align")
                }));
                ps.Pages.Add(page);
            }
        }
    }
}

namespace DevExpress.Utils
{
    public struct PointFloat(float x, float y) { public float X = x, Y = y; }
}

namespace DevExpress.XtraPrintingLinks
{
    // Only named by a using of the financial report viewer.
    public class CompositeLink { }
}
