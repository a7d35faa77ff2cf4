// Stand-in for DevExpress.Web.Mvc (DevExpress ASP.NET MVC extensions): ReportViewer and DocumentViewer as plain HTML (an export toolbar form and the document's pages), and ExportTo answering the format the request's DXArgument names with the exported file.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using DevExpress.XtraReports.UI;

namespace DevExpress.Web.Mvc
{
    public class ReportViewerSettings
    {
        public string Name = "reportViewer";
        public XtraReport Report;
        public object ExportRouteValues; // the toolbar posts DXArgument "format:{format};saveToWindow:false" there
    }

    public class ReportViewerExtension(ReportViewerSettings settings, ViewContext context)
    {
        static readonly string[] Formats = { "pdf", "xlsx", "xls", "rtf", "mht", "html", "txt", "csv", "png" },
            Types = { "application/pdf", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-excel", "application/rtf", "message/rfc822", "text/html", "text/plain", "text/csv", "image/png" };

        public ReportViewerExtension Bind(XtraReport report) { settings.Report = report; return this; }

        /// <summary>
        /// Renders static HTML, a plain form of submit buttons and the pages as positioned blocks,
        /// with no scripts or callbacks, unlike the DevExpress viewer, which is a script-driven
        /// client control.
        /// </summary>
        public MvcHtmlString GetHtml()
        {
            var report = settings.Report;
            if (report?.Pages.Count == 0) report.CreateDocument();
            var html = $"""<div class="dx-viewer" id="{HttpUtility.HtmlAttributeEncode(settings.Name)}">""";
            if (settings.ExportRouteValues != null)
                html += $"""<form class="dx-toolbar" method="post" action="{HttpUtility.HtmlAttributeEncode(new UrlHelper(context.RequestContext).RouteUrl(new RouteValueDictionary(settings.ExportRouteValues)))}">""" +
                    """<button type="submit" name="DXArgument" value="format:pdf;showPrintDialog:true;saveToWindow:true" formtarget="_blank">Print</button> Export: """ +
                    string.Concat(Formats.Select(f => $"""<button type="submit" name="DXArgument" value="format:{f};saveToWindow:false">{f.ToUpperInvariant()}</button> """)) + "</form>";
            return MvcHtmlString.Create(html + (report == null ? "" : XtraPrinting.Exporter.PagesHtml(report.Pages)) + "</div>");
        }

        public static ActionResult ExportTo(XtraReport report) => ExportTo(report, new HttpRequestWrapper(HttpContext.Current.Request));

        // The report in the format the DXArgument names (PDF when it names none); inline for printing and save-to-window.
        public static ActionResult ExportTo(XtraReport report, HttpRequestBase request)
        {
            var argument = (request.Form["DXArgument"] ?? request.QueryString["DXArgument"] ?? "").ToLowerInvariant();
            var match = Regex.Match(argument, @"format\W*(\w+)");
            var format = match.Success && Formats.Contains(match.Groups[1].Value) ? match.Groups[1].Value : Formats.FirstOrDefault(argument.Contains) ?? "pdf";
            var ms = new MemoryStream();
            Action<Stream> export = format switch
            {
                "xlsx" => report.ExportToXlsx, "xls" => report.ExportToXls, "rtf" => report.ExportToRtf, "mht" => report.ExportToMht, "html" => report.ExportToHtml,
                "txt" => report.ExportToText, "csv" => report.ExportToCsv, "png" => report.ExportToImage, _ => report.ExportToPdf
            };
            export(ms);
            var name = (string.IsNullOrWhiteSpace(report.DisplayName) ? "Report" : report.DisplayName) + "." + format;
            return new ExportResult(ms.ToArray(), Types[Array.IndexOf(Formats, format)], name, Regex.IsMatch(argument, @"(savetowindow|showprintdialog)\W*true"));
        }

        public class ExportResult : FileContentResult
        {
            readonly string inline;

            public ExportResult(byte[] contents, string contentType, string fileName, bool inline) : base(contents, contentType) { if (inline) this.inline = fileName; else FileDownloadName = fileName; }

            public override void ExecuteResult(ControllerContext context)
            {
                if (inline != null) context.HttpContext.Response.AddHeader("Content-Disposition", "inline; filename=\"" + inline.Replace("\"", "") + "\"");
                base.ExecuteResult(context);
            }
        }
    }

    /// <summary>
    /// DocumentViewer renders exactly as ReportViewer here, unlike DevExpress, where it is a
    /// separate control with its own toolbar.
    /// </summary>
    public class DocumentViewerExtension(ReportViewerSettings settings, ViewContext context) : ReportViewerExtension(settings, context);
}

namespace DevExpress.Web.Mvc.UI
{
    using DevExpress.Web.Mvc;

    public class ExtensionsFactory(ViewContext context)
    {
        public ReportViewerExtension ReportViewer(Action<ReportViewerSettings> method) => new(Settings(method), context);
        public DocumentViewerExtension DocumentViewer(Action<ReportViewerSettings> method) => new(Settings(method), context);
        static ReportViewerSettings Settings(Action<ReportViewerSettings> method) { var s = new ReportViewerSettings(); method(s); return s; }
    }

    public static class HtmlHelperExtension
    {
        public static ExtensionsFactory DevExpress(this HtmlHelper html) => new(html.ViewContext);
    }
}
