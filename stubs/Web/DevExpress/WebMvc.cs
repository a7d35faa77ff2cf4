// Stand-in for DevExpress.Web.Mvc (DevExpress ASP.NET MVC extensions): ReportViewer and DocumentViewer rendered as plain HTML (an export toolbar form and the document's pages), and their ExportTo answering the format named by the request's DXArgument with the exported file.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using DevExpress.XtraReports.UI;

namespace DevExpress.Web.Mvc
{
    public class ReportViewerSettings
    {
        public string Name { get; set; } = "reportViewer";
        public XtraReport Report { get; set; }
        /// <summary>Route of the action that returns the viewer's partial (the document).</summary>
        public object CallbackRouteValues { get; set; }
        /// <summary>Route of the export action; the toolbar posts DXArgument "format:{format};saveToWindow:false" there.</summary>
        public object ExportRouteValues { get; set; }
    }

    public class DocumentViewerSettings : ReportViewerSettings { }

    public class ReportViewerExtension
    {
        internal static readonly string[] Formats = { "pdf", "xlsx", "xls", "rtf", "mht", "html", "txt", "csv", "png" };

        readonly ReportViewerSettings settings;
        readonly ViewContext context;

        public ReportViewerExtension(ReportViewerSettings settings, ViewContext context) { this.settings = settings; this.context = context; }

        public ReportViewerExtension Bind(XtraReport report) { settings.Report = report; return this; }

        public MvcHtmlString GetHtml()
        {
            var report = settings.Report;
            if (report != null && report.Pages.Count == 0) report.CreateDocument();
            var html = new StringBuilder("<div class=\"dx-viewer\" id=\"" + HttpUtility.HtmlAttributeEncode(settings.Name) + "\">");
            if (settings.ExportRouteValues != null)
            {
                var url = new UrlHelper(context.RequestContext).RouteUrl(new RouteValueDictionary(settings.ExportRouteValues));
                html.Append("<form class=\"dx-toolbar\" method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">");
                html.Append("<button type=\"submit\" name=\"DXArgument\" value=\"format:pdf;showPrintDialog:true;saveToWindow:true\" formtarget=\"_blank\">Print</button> Export: ");
                foreach (var f in Formats)
                    html.Append("<button type=\"submit\" name=\"DXArgument\" value=\"format:" + f + ";saveToWindow:false\">" + f.ToUpperInvariant() + "</button> ");
                html.Append("</form>");
            }
            if (report != null) html.Append(XtraPrinting.Exporter.PagesHtml(report.Pages));
            return MvcHtmlString.Create(html.Append("</div>").ToString());
        }

        /// <summary>The report exported in the format that the request's DXArgument names (PDF when it names none).</summary>
        public static ActionResult ExportTo(XtraReport report) { return ExportTo(report, new HttpRequestWrapper(HttpContext.Current.Request)); }

        public static ActionResult ExportTo(XtraReport report, HttpRequestBase request)
        {
            var argument = (request.Form["DXArgument"] ?? request.QueryString["DXArgument"] ?? "").ToLowerInvariant();
            var match = Regex.Match(argument, @"format\W*(\w+)");
            var format = match.Success && Formats.Contains(match.Groups[1].Value) ? match.Groups[1].Value : Formats.FirstOrDefault(argument.Contains) ?? "pdf";
            var ms = new MemoryStream();
            string mime;
            switch (format)
            {
                case "xlsx": report.ExportToXlsx(ms); mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
                case "xls": report.ExportToXls(ms); mime = "application/vnd.ms-excel"; break;
                case "rtf": report.ExportToRtf(ms); mime = "application/rtf"; break;
                case "mht": report.ExportToMht(ms); mime = "message/rfc822"; break;
                case "html": report.ExportToHtml(ms); mime = "text/html"; break;
                case "txt": report.ExportToText(ms); mime = "text/plain"; break;
                case "csv": report.ExportToCsv(ms); mime = "text/csv"; break;
                case "png": report.ExportOptions.Image.Format = System.Drawing.Imaging.ImageFormat.Png; report.ExportToImage(ms); mime = "image/png"; break;
                default: report.ExportToPdf(ms); mime = "application/pdf"; break;
            }
            var name = (string.IsNullOrWhiteSpace(report.DisplayName) ? "Report" : report.DisplayName) + "." + format;
            var inline = Regex.IsMatch(argument, @"(savetowindow|showprintdialog)\W*true");
            return new ExportResult(ms.ToArray(), mime, name, inline);
        }

        /// <summary>The exported file: an attachment, or inline (opened in the window) for printing and save-to-window.</summary>
        public class ExportResult : FileContentResult
        {
            readonly string inline;

            public ExportResult(byte[] contents, string contentType, string fileName, bool inline) : base(contents, contentType)
            {
                if (inline) this.inline = "inline; filename=\"" + fileName.Replace("\"", "") + "\"";
                else FileDownloadName = fileName;
            }

            public override void ExecuteResult(ControllerContext context)
            {
                if (inline != null) context.HttpContext.Response.AddHeader("Content-Disposition", inline);
                base.ExecuteResult(context);
            }
        }
    }

    public class DocumentViewerExtension : ReportViewerExtension
    {
        public DocumentViewerExtension(DocumentViewerSettings settings, ViewContext context) : base(settings, context) { }
    }
}

namespace DevExpress.Web.Mvc.UI
{
    using DevExpress.Web.Mvc;

    public class ExtensionsFactory
    {
        readonly ViewContext context;
        public ExtensionsFactory(ViewContext context) { this.context = context; }

        public ReportViewerExtension ReportViewer(Action<ReportViewerSettings> method)
        {
            var settings = new ReportViewerSettings();
            method(settings);
            return new ReportViewerExtension(settings, context);
        }

        public DocumentViewerExtension DocumentViewer(Action<DocumentViewerSettings> method)
        {
            var settings = new DocumentViewerSettings { Name = "documentViewer" };
            method(settings);
            return new DocumentViewerExtension(settings, context);
        }
    }

    public static class HtmlHelperExtension
    {
        /// <summary>Html.DevExpress(): the factory of the viewer extensions.</summary>
        public static ExtensionsFactory DevExpress(this HtmlHelper html) { return new ExtensionsFactory(html.ViewContext); }
    }
}
