// Stand-in for DevExpress.XtraReports.UI (DevExpress.XtraReports): XtraReport of bands of labels and page breaks, laid out into pages by CreateDocument, layout saved and loaded as XML, and its exports.
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using static DevExpress.XtraPrinting.Xml;

namespace DevExpress.XtraReports.UI;

/// <summary>
/// Lays a report out into pages of text bricks held by the PrintingSystem. Visible bands go down
/// the page in BandKind order, and the page header is placed again on each new page. A page break
/// starts a new page, and so does a control that reaches past the bottom margin, unless it already
/// sits at the top of the page. SaveLayout and LoadLayout write and read a small XML form of the
/// settings, bands and nested controls. Every export builds the pages first when there are none.
/// </summary>
public enum BandKind { ReportHeader, PageHeader, Detail, ReportFooter }

public class XRControl
{
    public string Name, Text;
    public PointFloat LocationFloat;
    public float WidthF = 100, HeightF = 23;
    public bool Visible = true;
    public TextAlignment TextAlignment;
    public readonly List<XRControl> Controls = new();

    public XRControl FindControl(string name, bool ignoreCase) =>
        string.Compare(Name, name, ignoreCase) == 0 ? this : Controls.Select(c => c.FindControl(name, ignoreCase)).FirstOrDefault(c => c != null);
}

public class XRLabel : XRControl { }
public class XRPageBreak : XRControl { }

public abstract class Band(BandKind kind) : XRControl { public BandKind BandKind => kind; }
public class ReportHeaderBand() : Band(BandKind.ReportHeader);
public class PageHeaderBand() : Band(BandKind.PageHeader);
public class DetailBand() : Band(BandKind.Detail);
public class ReportFooterBand() : Band(BandKind.ReportFooter);

public class BandCollection : List<Band> { public Band this[BandKind kind] => Find(b => b.BandKind == kind); }

public class XtraReport
{
    public string DisplayName = "";
    public readonly BandCollection Bands = new();
    public Margins Margins = new(100, 100, 100, 100);
    public int PageWidth = 850, PageHeight = 1100;
    public PaperKind PaperKind = PaperKind.Letter;
    public readonly PrintingSystem PrintingSystem = new();
    public ExportOptions ExportOptions => PrintingSystem.ExportOptions;
    public List<Page> Pages => PrintingSystem.Pages;

    // Bands flow down the page in kind order, the page header repeats; a page break or a control that does not fit starts a new page.
    public void CreateDocument()
    {
        Pages.Clear();
        PrintingSystem.DocumentName = DisplayName;
        if (Bands.Count == 0) return;
        var pageHeader = Bands[BandKind.PageHeader];
        if (pageHeader?.Visible == false) pageHeader = null;
        float y = 0, top = 0, bottom = PageHeight - Margins.Bottom;
        Page page = null;
        void NewPage(bool header)
        {
            Pages.Add(page = new Page(PageWidth, PageHeight));
            y = Margins.Top;
            if (header && pageHeader != null) y = Place(page, pageHeader, y);
            top = y;
        }
        NewPage(false);
        foreach (var band in Bands.Where(b => b.Visible).OrderBy(b => b.BandKind))
        {
            if (band == pageHeader) { top = y = Place(page, band, y); continue; }
            float offset = y, end = y;
            foreach (var c in band.Controls.Where(c => c.Visible).OrderBy(c => c.LocationFloat.Y).ThenBy(c => c.LocationFloat.X))
            {
                var cy = offset + c.LocationFloat.Y;
                if (c is XRPageBreak || (cy + c.HeightF > bottom && cy > top))
                {
                    NewPage(true);
                    offset = y - c.LocationFloat.Y;
                    cy = end = y;
                    if (c is XRPageBreak) continue;
                }
                Add(page, c, cy);
                end = Math.Max(end, cy + c.HeightF);
            }
            y = Math.Max(end, offset + band.HeightF);
        }
    }

    float Place(Page page, Band band, float y)
    {
        foreach (var c in band.Controls.Where(c => c.Visible && !(c is XRPageBreak))) Add(page, c, y + c.LocationFloat.Y);
        return y + Math.Max(band.HeightF, band.Controls.Select(c => c.LocationFloat.Y + c.HeightF).DefaultIfEmpty(0).Max());
    }

    void Add(Page page, XRControl c, float y) =>
        page.Bricks.Add(new Brick { Text = c.Text ?? "", X = Margins.Left + c.LocationFloat.X, Y = y, Width = c.WidthF, Height = c.HeightF, Alignment = c.TextAlignment });

    // Layout: <XtraReportsLayout> of <Band> elements with nested <Control> elements.
    static XElement Save(string tag, XRControl c) => new(tag, A("Type", c.GetType().Name), A("Name", c.Name), A("Text", c.Text), A("X", c.LocationFloat.X), A("Y", c.LocationFloat.Y),
        A("W", c.WidthF), A("H", c.HeightF), A("Visible", c.Visible), A("Align", c.TextAlignment), c.Controls.Select(x => Save("Control", x)));

    static XRControl Load(XElement e)
    {
        float F(string name) => (float)e.Attribute(name);
        // Only control classes declared in DevExpress.XtraReports.UI in this assembly can be
        // loaded; any other Type name resolves to null, and CreateInstance then throws.
        var c = (XRControl)Activator.CreateInstance(Type.GetType("DevExpress.XtraReports.UI." + (string)e.Attribute("Type")));
        c.Name = (string)e.Attribute("Name");
        c.Text = (string)e.Attribute("Text");
        c.LocationFloat = new PointFloat(F("X"), F("Y"));
        c.WidthF = F("W");
        c.HeightF = F("H");
        c.Visible = (bool)e.Attribute("Visible");
        c.TextAlignment = Parse<TextAlignment>(e, "Align");
        c.Controls.AddRange(e.Elements("Control").Select(Load));
        return c;
    }

    public void SaveLayout(Stream stream) => new XElement("XtraReportsLayout", A("DisplayName", DisplayName), A("PageWidth", PageWidth), A("PageHeight", PageHeight), A("PaperKind", PaperKind),
        A("Margins", string.Join(",", Margins.Left, Margins.Right, Margins.Top, Margins.Bottom)), Bands.Select(b => Save("Band", b))).Save(stream);

    public void LoadLayout(Stream stream)
    {
        var root = Root(stream, "XtraReportsLayout");
        DisplayName = (string)root.Attribute("DisplayName");
        PageWidth = (int)root.Attribute("PageWidth");
        PageHeight = (int)root.Attribute("PageHeight");
        PaperKind = Parse<PaperKind>(root, "PaperKind");
        var m = ((string)root.Attribute("Margins")).Split(',').Select(int.Parse).ToArray();
        Margins = new Margins(m[0], m[1], m[2], m[3]);
        Bands.Clear();
        Pages.Clear();
        Bands.AddRange(root.Elements("Band").Select(e => (Band)Load(e)));
    }

    // Exports: the document (made first when there is none) in each format.
    void Export(Stream s, Action<PrintingSystem, Stream> write)
    {
        if (Pages.Count == 0) CreateDocument();
        write(PrintingSystem, s);
    }

    public void ExportToPdf(Stream s) => Export(s, Exporter.Pdf);
    public void ExportToXlsx(Stream s) => Export(s, Exporter.Xlsx);
    public void ExportToXls(Stream s) => Export(s, Exporter.Xls);
    public void ExportToImage(Stream s) => Export(s, Exporter.Image);
    public void ExportToText(Stream s) => Export(s, (p, o) => Exporter.Text(p, p.ExportOptions.Text, o));
    public void ExportToCsv(Stream s) => Export(s, (p, o) => Exporter.Text(p, p.ExportOptions.Csv, o));
    public void ExportToRtf(Stream s) => Export(s, Exporter.Rtf);
    public void ExportToMht(Stream s) => Export(s, Exporter.Mht);
    public void ExportToHtml(Stream s) => Export(s, Exporter.Html);
}
