/*
 * Builds tabular reports from stored definitions with DevExpress and saves every built document,
 * so it can be reopened later as an archive. Each request's parameters are kept in the ASP.NET
 * session under SrReport: keys. CheckIsNew and CleanupSession manage those entries, and
 * GetReportParameters reads them back. BuildReportAsync either lays out and renders the report
 * from its SQL and stores the pages, or loads stored pages when the parameters ask for an archive.
 * SendIndexExportCallbackToUser notifies the user's pages over SignalR, and Dispose releases the
 * repository.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using braneTra.Common;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Reports.Helper.Models;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.InternalAccess;
using DevExpress.XtraReports.UI;
using Microsoft.AspNet.SignalR.Client;

namespace braneTra.Reports.Helper;

/// <summary>
/// Disposable because the implementation owns a repository.
/// </summary>
public interface ISrReportViewerBl : IDisposable
{
    bool CheckIsNew(string reportIdentifier);
    Task<SrReportViewModel> BuildReportAsync(string module, string name, SrParameters parameters);
    SrParameters GetReportParameters(string reportIdentifier);
    Task SendIndexExportCallbackToUser(string reportIdentifier);
    void CleanupSession(string name);
}

// Builds SR reports (tblSRReport: a SELECT laid out as a table), archived by identifier (tblSRReportArchive; "archive-" shows the archive); parameters kept in the session.
public class SrReportViewerBl(HttpContext context) : ISrReportViewerBl
{
    /// <summary>
    /// Every session key of this class starts with Prefix and ends with ':' plus the report
    /// identifier; CleanupSession relies on that pattern to find the keys.
    /// </summary>
    const string Prefix = "SrReport:";
    /// <summary>
    /// Height of every label row; header, page header, detail and footer bands are all sized in
    /// multiples of it.
    /// </summary>
    const float RowHeight = 20;
    /// <summary>
    /// One repository per instance, shared by every build and released in Dispose.
    /// </summary>
    readonly GCERepository _repository = new();

    /// <summary>
    /// Null when there is no context or no session, and every session use below checks for that.
    /// </summary>
    System.Web.SessionState.HttpSessionState Session => context?.Session;

    // True (and stale session entries of it dropped) the first time the identifier is seen.
    public bool CheckIsNew(string reportIdentifier)
    {
        // Without a session nothing can be remembered, so every call counts as new; an empty
        // identifier is treated the same way.
        if (Session == null || string.IsNullOrEmpty(reportIdentifier)) return true;
        if (Session[Prefix + "Seen:" + reportIdentifier] != null) return false;
        // Drops entries left for this identifier before marking it seen; a first view of 'abc'
        // removes 'SrReport:Parameters:abc'.
        CleanupSession(reportIdentifier);
        Session[Prefix + "Seen:" + reportIdentifier] = DateTime.Now;
        return true;
    }

    /// <summary>
    /// Returns the stored parameters, or a fresh set for the identifier. 'archive-42' gives
    /// IsArchive true, while null keeps a null ReportIdentifier and gives IsArchive false.
    /// </summary>
    public SrParameters GetReportParameters(string reportIdentifier) => Session?[Prefix + "Parameters:" + reportIdentifier] as SrParameters
        ?? new SrParameters { ReportIdentifier = reportIdentifier, IsArchive = (reportIdentifier ?? "").StartsWith("archive-") };

    public void CleanupSession(string name)
    {
        // An empty name removes every SrReport: key, otherwise only keys ending in ':' plus name,
        // so name 'ab' leaves 'SrReport:Seen:xab' alone. Keys are copied to a list first so
        // removal does not change the collection being enumerated.
        foreach (var key in Session?.Keys.Cast<string>().Where(k => k.StartsWith(Prefix) && (string.IsNullOrEmpty(name) || k.EndsWith(":" + name))).ToList() ?? [])
            Session.Remove(key);
    }

    public Task<SrReportViewModel> BuildReportAsync(string module, string name, SrParameters parameters)
    {
        parameters ??= new SrParameters();
        // A missing identifier gets a new GUID of 32 hex digits, so the session and archive
        // entries still have a key.
        if (string.IsNullOrEmpty(parameters.ReportIdentifier)) parameters.ReportIdentifier = Guid.NewGuid().ToString("N");
        // Stored before the build, so the parameters stay in the session even if the build then
        // throws.
        if (Session != null) Session[Prefix + "Parameters:" + parameters.ReportIdentifier] = parameters;
        var previous = HttpContext.Current;
        // HttpContext.Current is only filled when it is null, and finally puts the previous value
        // back so the thread is left as it was found.
        HttpContext.Current = previous ?? context; // the company is read from the request
        try
        {
            var definition = _repository.GetQuery<tblSRReport>().FirstOrDefault(r => r.strModule == module && r.strName == name)
                ?? throw new InvalidOperationException($"Report '{name}' of module '{module}' was not found.");
            // Strips any run of leading 'archive-' prefixes: 'archive-archive-abc' and 'abc' both
            // give 'abc', so the archive view finds the row that the normal build wrote.
            var key = Regex.Replace(parameters.ReportIdentifier, "^(archive-)+", "");
            var report = new XtraReport { DisplayName = string.IsNullOrEmpty(definition.strDescription) ? name : definition.strDescription };
            // Takes the newest archive row (highest intReportArchiveId) for this report and key; a
            // rebuild overwrites that row rather than adding another.
            var archive = _repository.GetQuery<tblSRReportArchive>().Where(a => a.intReportId == definition.intReportId && a.strReportIdentifier == key)
                .OrderByDescending(a => a.intReportArchiveId).FirstOrDefault();
            if (parameters.IsArchive)
                PrintingSystemAccessor.LoadVirtualDocument(report.PrintingSystem, new MemoryStream((archive ?? throw new InvalidOperationException($"Report '{name}' has no archive '{key}'.")).blbDocument));
            else
            {
                Layout(report, definition, parameters);
                // Renders the pages first, so the bytes saved below are the document being
                // returned.
                report.CreateDocument();
                // A first build adds a new row, and later builds of the same key reuse the row
                // found above.
                if (archive == null) _repository.AddNew(archive = new tblSRReportArchive { intReportId = definition.intReportId, strReportIdentifier = key });
                var pages = new MemoryStream();
                PrintingSystemAccessor.SaveIndependentPages(report.PrintingSystem, pages);
                archive.blbDocument = pages.ToArray();
                archive.dtmCreated = DateTime.Now;
                // Each save stamps the time and the entity id from Security.GetEntityId.
                archive.intEntityId = Security.GetEntityId();
                _repository.Save();
            }
            // Returns an already completed task; all the work above runs synchronously.
            return Task.FromResult(new SrReportViewModel { Module = module, Name = name, Parameters = parameters, Report = report });
        }
        finally
        {
            HttpContext.Current = previous;
        }
    }

    // Title, parameters and print date; column names on each page; a line per row of the report's query.
    void Layout(XtraReport report, tblSRReport definition, SrParameters parameters)
    {
        // Every @name in the query becomes one parameter, with duplicates merged
        // case-insensitively, valued by looking the name up in parameters.Parameters or null when
        // absent. For example, '@From … @from … @To' with only From given binds @From to that
        // value and @To to null. names supplies the column headers, and each row is indexed by the
        // same column positions.
        var rows = _repository.Query(definition.strQuery, Regex.Matches(definition.strQuery, @"@(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(n => "@" + n, n => (object)(parameters.Parameters.TryGetValue(n, out var v) ? v : null)), out var names);
        // Landscape sets an 1100 by 850 page; otherwise the report keeps its default page size.
        if (definition.ysnLandscape) { report.PageWidth = 1100; report.PageHeight = 850; }
        // The printable width is split evenly between columns, and Math.Max keeps a query with no
        // columns from dividing by zero; a width of 650 over 4 columns gives 162.5 each.
        float width = report.PageWidth - report.Margins.Left - report.Margins.Right, column = width / Math.Max(1, names.Count);
        XRLabel Label(string text, float x, float y, float w) => new() { Text = text, LocationFloat = new PointFloat(x, y), WidthF = w, HeightF = RowHeight };
        // Three label rows: display name, the parameters as 'key = value' pairs, and the print
        // time.
        var header = new ReportHeaderBand { HeightF = 3 * RowHeight };
        header.Controls.AddRange([Label(report.DisplayName, 0, 0, width), Label(string.Join(", ", parameters.Parameters.Select(p => p.Key + " = " + p.Value)), 0, RowHeight, width),
            Label("Printed " + Format(DateTime.Now, parameters), 0, 2 * RowHeight, width)]);
        // The page header repeats the column names on every page, with 5 units of space below
        // them.
        var pageHeader = new PageHeaderBand { HeightF = RowHeight + 5 };
        pageHeader.Controls.AddRange(names.Select((n, i) => Label(n, i * column, 0, column)));
        // All rows are placed as labels in one detail band of height rows × RowHeight (30 rows
        // give 600). The report has no data source, so the band prints once.
        var detail = new DetailBand { HeightF = rows.Count * RowHeight };
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < names.Count; c++)
            {
                var cell = Label(Format(rows[r][c], parameters), c * column, r * RowHeight, column);
                // Numeric cells are right-aligned; the type check is on the raw value, before
                // formatting.
                if (rows[r][c] is decimal or double or float or int or long or short) cell.TextAlignment = TextAlignment.TopRight;
                detail.Controls.Add(cell);
            }
        var footer = new ReportFooterBand { HeightF = 2 * RowHeight };
        // The row count goes on the second of the footer's two label rows.
        footer.Controls.Add(Label(rows.Count + " row(s)", 0, RowHeight, width));
        report.Bands.AddRange([header, pageHeader, detail, footer]);
    }

    // A value as text in the company's formats (.NET format strings; numbers default to #,##0.00).
    public static string Format(object value, SrParameters parameters)
    {
        // Only dates and non-integral numbers get a format. Ints, strings and other values go
        // through invariant Convert.ToString, so an int 1234 prints as '1234' while a decimal 1234
        // prints as '1,234.00'.
        if (value is not (DateTime or decimal or double or float)) return Convert.ToString(value, CultureInfo.InvariantCulture); // DBNull gives ""
        var fallback = value is DateTime ? "d" : "#,##0.00";
        var format = value is DateTime ? parameters.DateFormat : parameters.NumberFormat;
        // An empty company format uses the fallback, and so does a format that throws
        // FormatException; a bad date pattern prints as the invariant 'd' short date.
        try { return ((IFormattable)value).ToString(string.IsNullOrEmpty(format) ? fallback : format, CultureInfo.InvariantCulture); }
        catch (FormatException) { return ((IFormattable)value).ToString(fallback, CultureInfo.InvariantCulture); }
    }

    // Tells the user's pages, through the notification hub, that the export of the report is done.
    public async Task SendIndexExportCallbackToUser(string reportIdentifier)
    {
        try
        {
            // Passing false makes the client use the URL as given, so '/signalr' is appended here
            // by hand, and the bearer token travels as the query string.
            using var connection = new HubConnection(Security.GetBaseAddress() + "/signalr", "Authorization=Bearer " + Security.GetAuthorizationToken(), false);
            var hub = connection.CreateHubProxy("NotificationHub");
            var start = connection.Start();
            // Waits at most 5 seconds for the connection; if it is not connected by then, the
            // callback is skipped silently.
            if (await Task.WhenAny(start, Task.Delay(5000)) == start && connection.State == ConnectionState.Connected) await hub.Invoke("SendIndexExportCallback", reportIdentifier);
        }
        catch (Exception ex)
        {
            // Any failure is logged as a trace warning and swallowed, so the caller never fails
            // because of the notification.
            Trace.TraceWarning("SR report export callback for {0} not sent: {1}", reportIdentifier, ex.Message);
        }
    }

    public void Dispose() => _repository.Dispose();
}
