// Stand-in for DevExpress.XtraPrinting (DevExpress.Printing.Core): the printing system with its document pages of text bricks, page settings, export options, PrintingSystemAccessor's page save/load, and XtraPrintingLinks' CompositeLink. Units are hundredths of an inch.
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

    public enum TextAlignment { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    /// <summary>One piece of text placed on a page (a label after layout).</summary>
    public class Brick
    {
        public string Text { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public TextAlignment Alignment { get; set; }
        internal string Align => Alignment.ToString().EndsWith("Right") ? "right" : Alignment.ToString().EndsWith("Center") ? "center" : "left";
    }

    public class Page
    {
        public Page(float width, float height) { Width = width; Height = height; }
        public float Width { get; set; }
        public float Height { get; set; }
        public List<Brick> Bricks { get; } = new List<Brick>();
    }

    public class PageList : List<Page> { }

    public class XtraPageSettings
    {
        public bool Landscape { get; set; }
        public PaperKind PaperKind { get; set; } = PaperKind.Letter;
    }

    public class PrintingSystem : IDisposable
    {
        public PageList Pages { get; } = new PageList();
        public XtraPageSettings PageSettings { get; } = new XtraPageSettings();
        public ExportOptions ExportOptions { get; } = new ExportOptions();
        public bool ContinuousPageNumbering { get; set; }
        public string DocumentName { get; set; } = "";

        public void ExportToPdf(Stream stream) { Exporter.Pdf(this, ExportOptions.Pdf, stream); }
        public void ExportToXlsx(Stream stream) { Exporter.Xlsx(this, ExportOptions.Xlsx, stream); }
        public void ExportToXls(Stream stream) { Exporter.Xls(this, ExportOptions.Xls, stream); }
        public void ExportToImage(Stream stream) { Exporter.Image(this, ExportOptions.Image, stream); }
        public void ExportToText(Stream stream) { Exporter.Text(this, ExportOptions.Text, stream); }
        public void ExportToCsv(Stream stream) { Exporter.Text(this, ExportOptions.Csv, stream); }
        public void ExportToRtf(Stream stream) { Exporter.Rtf(this, stream); }
        public void ExportToHtml(Stream stream) { Exporter.Html(this, ExportOptions.Html, stream); }
        public void ExportToMht(Stream stream) { Exporter.Mht(this, ExportOptions.Mht, stream); }

        public void Dispose() { Pages.Clear(); }

        // The document as XML (<PrintingSystemDocument> of <Page> of <Brick>): what PrintingSystemAccessor saves and loads.
        internal void SavePages(Stream stream)
        {
            new XElement("PrintingSystemDocument", new XAttribute("DocumentName", DocumentName ?? ""), new XAttribute("ContinuousPageNumbering", ContinuousPageNumbering),
                Pages.Select(p => new XElement("Page", new XAttribute("Width", p.Width), new XAttribute("Height", p.Height),
                    p.Bricks.Select(b => new XElement("Brick", new XAttribute("X", b.X), new XAttribute("Y", b.Y), new XAttribute("W", b.Width),
                        new XAttribute("H", b.Height), new XAttribute("Align", b.Alignment), b.Text ?? ""))))).Save(stream);
        }

        internal void LoadPages(Stream stream)
        {
            var root = XElement.Load(stream);
            if (root.Name != "PrintingSystemDocument") throw new InvalidDataException("The stream does not hold a saved document (root <" + root.Name + ">).");
            Pages.Clear();
            DocumentName = (string)root.Attribute("DocumentName");
            ContinuousPageNumbering = (bool)root.Attribute("ContinuousPageNumbering");
            foreach (var p in root.Elements("Page"))
            {
                var page = new Page((float)p.Attribute("Width"), (float)p.Attribute("Height"));
                page.Bricks.AddRange(p.Elements("Brick").Select(b => new Brick
                {
                    Text = b.Value, X = (float)b.Attribute("X"), Y = (float)b.Attribute("Y"), Width = (float)b.Attribute("W"), Height = (float)b.Attribute("H"),
                    Alignment = (TextAlignment)Enum.Parse(typeof(TextAlignment), (string)b.Attribute("Align"))
                }));
                Pages.Add(page);
            }
        }
    }

    public class ExportOptions
    {
        public PdfExportOptions Pdf { get; } = new PdfExportOptions();
        public XlsxExportOptions Xlsx { get; } = new XlsxExportOptions();
        public XlsExportOptions Xls { get; } = new XlsExportOptions();
        public ImageExportOptions Image { get; } = new ImageExportOptions();
        public TextExportOptions Text { get; } = new TextExportOptions();
        public CsvExportOptions Csv { get; } = new CsvExportOptions();
        public RtfExportOptions Rtf { get; } = new RtfExportOptions();
        public MhtExportOptions Mht { get; } = new MhtExportOptions();
        public HtmlExportOptions Html { get; } = new HtmlExportOptions();
    }

    public class PdfDocumentOptions
    {
        public string Author { get; set; }
        public string Subject { get; set; }
        public string Title { get; set; }
        public string Keywords { get; set; }
        public string Application { get; set; }
    }

    public class PdfExportOptions { public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions(); }

    public abstract class XlExportOptionsBase
    {
        public TextExportMode TextExportMode { get; set; } = TextExportMode.Value;
        public string SheetName { get; set; } = "Sheet";
    }

    public class XlsxExportOptions : XlExportOptionsBase { }

    public class XlsExportOptions : XlExportOptionsBase { }

    public class ImageExportOptions
    {
        public ImageFormat Format { get; set; } = ImageFormat.Png;
        public int Resolution { get; set; } = 96;
    }

    public abstract class TextExportOptionsBase
    {
        public string Separator { get; set; }
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public bool QuoteStringsWithSeparators { get; set; }
        public TextExportMode TextExportMode { get; set; } = TextExportMode.Text;
    }

    public class TextExportOptions : TextExportOptionsBase
    {
        public TextExportOptions() { Separator = "\t"; }
    }

    public class CsvExportOptions : TextExportOptionsBase
    {
        public CsvExportOptions() { Separator = ","; QuoteStringsWithSeparators = true; }
        public bool SkipEmptyColumns { get; set; } = true;
        public bool SkipEmptyRows { get; set; } = true;
    }

    public class RtfExportOptions { }

    public class HtmlExportOptions { public string Title { get; set; } = ""; }

    public class MhtExportOptions : HtmlExportOptions { }
}

namespace DevExpress.XtraPrinting.InternalAccess
{
    public static class PrintingSystemAccessor
    {
        public static void SaveIndependentPages(PrintingSystem ps, Stream stream) { ps.SavePages(stream); }

        /// <summary>Loads saved pages; throws InvalidDataException when the stream holds something else (e.g. a report layout).</summary>
        public static void LoadVirtualDocument(PrintingSystem ps, Stream stream) { ps.LoadPages(stream); }
    }
}

namespace DevExpress.XtraPrintingLinks
{
    using DevExpress.XtraPrinting;

    /// <summary>Joins the documents of several reports into one printing system.</summary>
    public class CompositeLink
    {
        public PrintingSystem PrintingSystem { get; set; } = new PrintingSystem();
        public List<DevExpress.XtraReports.UI.XtraReport> Links { get; } = new List<DevExpress.XtraReports.UI.XtraReport>();

        public void CreateDocument()
        {
            PrintingSystem.Pages.Clear();
            foreach (var report in Links)
            {
                if (report.Pages.Count == 0) report.CreateDocument();
                PrintingSystem.Pages.AddRange(report.Pages);
            }
        }
    }
}
