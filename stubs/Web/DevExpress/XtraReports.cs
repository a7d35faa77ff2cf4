// Stand-in for DevExpress.XtraReports.UI (DevExpress.XtraReports): XtraReport with bands of labels and page breaks, laid out into text pages by CreateDocument, layout saved and loaded as XML, and the exports of XtraPrinting.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.XtraPrinting;

namespace DevExpress.Utils
{
    public struct PointFloat
    {
        public PointFloat(float x, float y) { X = x; Y = y; }
        public float X, Y;
    }
}

namespace DevExpress.XtraReports.UI
{
    using DevExpress.Utils;

    public enum BandKind { TopMargin, ReportHeader, PageHeader, GroupHeader, Detail, GroupFooter, ReportFooter, PageFooter, BottomMargin }

    public class XRControlCollection : Collection<XRControl>
    {
        public void AddRange(IEnumerable<XRControl> controls) { foreach (var c in controls) Add(c); }
    }

    public class XRControl
    {
        public string Name { get; set; }
        public virtual string Text { get; set; }
        public PointFloat LocationFloat { get; set; }
        public float WidthF { get; set; } = 100;
        public float HeightF { get; set; } = 23;
        public bool Visible { get; set; } = true;
        public TextAlignment TextAlignment { get; set; }
        public XRControlCollection Controls { get; } = new XRControlCollection();

        /// <summary>This control or the first one below it with the name.</summary>
        public XRControl FindControl(string name, bool ignoreCase)
        {
            if (string.Equals(Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return this;
            return Controls.Select(c => c.FindControl(name, ignoreCase)).FirstOrDefault(c => c != null);
        }
    }

    public class XRLabel : XRControl { }

    public class XRPageBreak : XRControl { }

    public abstract class Band : XRControl
    {
        public abstract BandKind BandKind { get; }
    }

    public class ReportHeaderBand : Band { public override BandKind BandKind => BandKind.ReportHeader; }
    public class PageHeaderBand : Band { public override BandKind BandKind => BandKind.PageHeader; }
    public class DetailBand : Band { public override BandKind BandKind => BandKind.Detail; }
    public class ReportFooterBand : Band { public override BandKind BandKind => BandKind.ReportFooter; }
    public class PageFooterBand : Band { public override BandKind BandKind => BandKind.PageFooter; }

    public class BandCollection : Collection<Band>
    {
        /// <summary>The report's band of that kind, or null.</summary>
        public Band this[BandKind kind] => this.FirstOrDefault(b => b.BandKind == kind);

        public void AddRange(IEnumerable<Band> bands) { foreach (var b in bands) Add(b); }
    }

    public class XtraReport : IDisposable
    {
        public string Name { get; set; } = "XtraReport";
        public string DisplayName { get; set; } = "";
        public BandCollection Bands { get; } = new BandCollection();
        public Margins Margins { get; set; } = new Margins(100, 100, 100, 100);
        public int PageWidth { get; set; } = 850;
        public int PageHeight { get; set; } = 1100;
        public PaperKind PaperKind { get; set; } = PaperKind.Letter;
        public PrintingSystem PrintingSystem { get; } = new PrintingSystem();
        public ExportOptions ExportOptions => PrintingSystem.ExportOptions;
        public PageList Pages => PrintingSystem.Pages;

        /// <summary>Lays the visible bands out into pages: report header, detail and report footer flow down the page,
        /// page header and footer repeat on every page, a control that does not fit (or a page break) starts a new page.
        /// A report without bands makes no pages (so that other reports' pages can be added to it).</summary>
        public void CreateDocument()
        {
            Pages.Clear();
            PrintingSystem.DocumentName = DisplayName;
            if (Bands.Count == 0) return;
            float left = Margins.Left, y = 0, bodyTop = 0;
            var pageHeader = Visible(BandKind.PageHeader);
            var pageFooter = Visible(BandKind.PageFooter);
            var bottom = PageHeight - Margins.Bottom - (pageFooter?.HeightF ?? 0);
            Page page = null;
            Action<bool> newPage = header =>
            {
                Pages.Add(page = new Page(PageWidth, PageHeight));
                y = Margins.Top;
                if (header && pageHeader != null) y = Place(page, pageHeader, left, y);
                bodyTop = y;
            };
            newPage(false); // the report header comes above the first page header
            foreach (var kind in new[] { BandKind.ReportHeader, BandKind.PageHeader, BandKind.Detail, BandKind.ReportFooter })
            {
                if (kind == BandKind.PageHeader)
                {
                    if (pageHeader != null) bodyTop = y = Place(page, pageHeader, left, y);
                    continue;
                }
                var band = Visible(kind);
                if (band == null) continue;
                float offset = y, end = y;
                foreach (var c in band.Controls.Where(c => c.Visible).OrderBy(c => c.LocationFloat.Y).ThenBy(c => c.LocationFloat.X))
                {
                    var cy = offset + c.LocationFloat.Y;
                    if (c is XRPageBreak || (cy + c.HeightF > bottom && cy > bodyTop))
                    {
                        newPage(true);
                        offset = y - c.LocationFloat.Y;
                        cy = end = y;
                        if (c is XRPageBreak) continue;
                    }
                    Add(page, c, left, cy);
                    end = Math.Max(end, cy + c.HeightF);
                }
                y = Math.Max(end, offset + band.HeightF);
            }
            if (pageFooter != null) foreach (var p in Pages) Place(p, pageFooter, left, bottom);
        }

        Band Visible(BandKind kind)
        {
            var band = Bands[kind];
            return band != null && band.Visible ? band : null;
        }

        static float Place(Page page, Band band, float left, float y)
        {
            foreach (var c in band.Controls.Where(c => c.Visible && !(c is XRPageBreak))) Add(page, c, left, y + c.LocationFloat.Y);
            return y + Math.Max(band.HeightF, band.Controls.Select(c => c.LocationFloat.Y + c.HeightF).DefaultIfEmpty(0).Max());
        }

        static void Add(Page page, XRControl c, float left, float y)
        {
            page.Bricks.Add(new Brick { Text = c.Text ?? "", X = left + c.LocationFloat.X, Y = y, Width = c.WidthF, Height = c.HeightF, Alignment = c.TextAlignment });
            foreach (var child in c.Controls.Where(x => x.Visible)) Add(page, child, left + c.LocationFloat.X, y + child.LocationFloat.Y);
        }

        // Layout as XML: <XtraReportsLayout> with <Band> and nested <Control> elements.
        const string LayoutRoot = "XtraReportsLayout";

        static XElement Save(string element, XRControl c, params object[] more)
        {
            return new XElement(element, new XAttribute("Type", c.GetType().Name), new XAttribute("Name", c.Name ?? ""), new XAttribute("Text", c.Text ?? ""),
                new XAttribute("X", c.LocationFloat.X), new XAttribute("Y", c.LocationFloat.Y), new XAttribute("W", c.WidthF), new XAttribute("H", c.HeightF),
                new XAttribute("Visible", c.Visible), new XAttribute("Align", c.TextAlignment), more, c.Controls.Select(x => Save("Control", x)));
        }

        static XRControl Load(XElement e)
        {
            var c = (XRControl)Activator.CreateInstance(typeof(XRControl).Assembly.GetType("DevExpress.XtraReports.UI." + (string)e.Attribute("Type")) ?? typeof(XRLabel));
            c.Name = (string)e.Attribute("Name");
            c.Text = (string)e.Attribute("Text");
            c.LocationFloat = new PointFloat((float)e.Attribute("X"), (float)e.Attribute("Y"));
            c.WidthF = (float)e.Attribute("W");
            c.HeightF = (float)e.Attribute("H");
            c.Visible = (bool)e.Attribute("Visible");
            c.TextAlignment = (TextAlignment)Enum.Parse(typeof(TextAlignment), (string)e.Attribute("Align"));
            foreach (var child in e.Elements("Control")) c.Controls.Add(Load(child));
            return c;
        }

        public void SaveLayout(Stream stream)
        {
            new XElement(LayoutRoot, new XAttribute("Name", Name ?? ""), new XAttribute("DisplayName", DisplayName ?? ""),
                new XAttribute("PageWidth", PageWidth), new XAttribute("PageHeight", PageHeight), new XAttribute("PaperKind", PaperKind),
                new XAttribute("Margins", string.Join(",", Margins.Left, Margins.Right, Margins.Top, Margins.Bottom)),
                Bands.Select(b => Save("Band", b))).Save(stream);
        }

        /// <summary>Replaces bands and page settings with a layout saved by SaveLayout; throws InvalidDataException on anything else.</summary>
        public void LoadLayout(Stream stream)
        {
            var root = XElement.Load(stream);
            if (root.Name != LayoutRoot) throw new InvalidDataException("The stream does not hold a report layout (root <" + root.Name + ">).");
            Name = (string)root.Attribute("Name");
            DisplayName = (string)root.Attribute("DisplayName");
            PageWidth = (int)root.Attribute("PageWidth");
            PageHeight = (int)root.Attribute("PageHeight");
            PaperKind = (PaperKind)Enum.Parse(typeof(PaperKind), (string)root.Attribute("PaperKind"));
            var m = ((string)root.Attribute("Margins")).Split(',').Select(int.Parse).ToArray();
            Margins = new Margins(m[0], m[1], m[2], m[3]);
            Bands.Clear();
            Pages.Clear();
            Bands.AddRange(root.Elements("Band").Select(e => (Band)Load(e)));
        }

        // Exports: the document (made first when there is none) in each format.
        void Ensure()
        {
            if (Pages.Count == 0) CreateDocument();
        }

        public void ExportToPdf(Stream stream) { Ensure(); PrintingSystem.ExportToPdf(stream); }
        public void ExportToXlsx(Stream stream) { Ensure(); PrintingSystem.ExportToXlsx(stream); }
        public void ExportToXls(Stream stream) { Ensure(); PrintingSystem.ExportToXls(stream); }
        public void ExportToImage(Stream stream) { Ensure(); PrintingSystem.ExportToImage(stream); }
        public void ExportToText(Stream stream) { Ensure(); PrintingSystem.ExportToText(stream); }
        public void ExportToCsv(Stream stream) { Ensure(); PrintingSystem.ExportToCsv(stream); }
        public void ExportToRtf(Stream stream) { Ensure(); PrintingSystem.ExportToRtf(stream); }
        public void ExportToMht(Stream stream) { Ensure(); PrintingSystem.ExportToMht(stream); }
        public void ExportToHtml(Stream stream) { Ensure(); PrintingSystem.ExportToHtml(stream); }

        public void Dispose() { PrintingSystem.Dispose(); }
    }
}
