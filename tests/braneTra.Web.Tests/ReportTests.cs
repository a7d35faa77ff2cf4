/*
 * Drives the site's report viewers end to end: each test writes rows straight into the database
 * through Add and Line, signs in a fresh user, then calls viewer pages, exports and archive
 * actions over HTTP. It checks both the responses and the rows they leave behind. The SR test ties
 * one export-log row to its requests and reads the row's status after each step. The financial
 * tests build a two-row ledger report with FinancialReport and address it through Fr URLs. One
 * guid is reused so that viewing, exporting and archiving act on the same document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace braneTra.Web.Tests;

/// <summary>SR report viewer and financial report viewer with their exports and archives.</summary>
public class ReportTests
{
    static int Add(string table, string columns, params object[] values) => Convert.ToInt32(Site.Scalar($"INSERT INTO {table} ({columns}) VALUES " +
        $"({string.Join(",", values.Select((v, i) => "@p" + i))}); SELECT CAST(SCOPE_IDENTITY() AS INT)", values));

    static void Line(object account, DateTime date, decimal debit, decimal credit = 0, string text = null) =>
        Add("tblGLDetail", "intAccountId, dtmDate, dblDebit, dblCredit, strDescription", account, date, debit, credit, text);

    /// <summary>
    /// Returns the first value as text; when no row matches, the result does not parse as a number,
    /// so callers that int.Parse it fail there.
    /// </summary>
    static string Sql(string sql, params object[] args) => Convert.ToString(Site.Scalar(sql, args));

    /// <summary>
    /// Appends the first 10 of the 32 hex digits of a new GUID to the prefix, so names and LIKE
    /// patterns from different runs do not overlap.
    /// </summary>
    static string New(string prefix = "") => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

    static readonly DateTime June1 = new DateTime(2024, 6, 1), June30 = new DateTime(2024, 6, 30);

    // Posts DXArgument ("format:csv;saveToWindow:false" for "csv").
    static Task<HttpResponseMessage> Export(Site site, string path, string format) => site.Client.PostAsync(path, new FormUrlEncodedContent(
        new[] { new KeyValuePair<string, string>("DXArgument", format.Contains(":") ? format : "format:" + format + ";saveToWindow:false") }));

    static async Task<string> Text(HttpResponseMessage r) => Encoding.UTF8.GetString(await r.Content.ReadAsByteArrayAsync());

    /// <summary>
    /// Returns the media type and the download name; the quotes around the name in
    /// Content-Disposition are trimmed so it compares as plain text.
    /// </summary>
    static string[] File(HttpResponseMessage r) => new[] { r.Content.Headers.ContentType.MediaType, r.Content.Headers.ContentDisposition.FileName.Trim('"') };

    /// <summary>
    /// Maps each zip entry name to its text, extracted into memory and decoded as UTF-8; a repeated
    /// entry name would make ToDictionary throw.
    /// </summary>
    static async Task<Dictionary<string, string>> Unzip(HttpResponseMessage r)
    {
        using var zip = Ionic.Zip.ZipFile.Read(new MemoryStream(await r.Content.ReadAsByteArrayAsync()));
        return zip.Entries.ToDictionary(e => e.FileName, e => { var ms = new MemoryStream(); e.Extract(ms); return Encoding.UTF8.GetString(ms.ToArray()); });
    }

    /// <summary>
    /// Looks up the new user's entity id by the name SignInNewUser returns; the financial viewer
    /// URLs pass it as _userid.
    /// </summary>
    static async Task<int> SignIn(Site site) => int.Parse(Sql("SELECT intEntityId FROM tblSMUserSecurity WHERE strUserName = @p0", await site.SignInNewUser("rep")));

    static void Contains(string text, params string[] parts) { foreach (var part in parts) Assert.Contains(part, text); }

    [Fact]
    public async Task SrReportShowsStoredRowsExportsThemAndLogsFailures()
    {
        using var site = new Site();
        await SignIn(site);
        var p = New("SR");
        // Account 0 is enough here, because the SR query below reads tblGLDetail by description
        // alone and joins no account.
        Line(0, June1, 1234.5m, 0, p + " alpha");
        Line(0, June1, 99, 0, p + " beta");
        Add("tblSRReport", "strModule, strName, strDescription, strQuery", "GL", p, "Ledger lines",
            "SELECT strDescription, dblDebit FROM tblGLDetail WHERE strDescription LIKE @prefix ORDER BY strDescription");
        var log = Add("tblSRExportLog", "strStatus", "Queued");
        const string status = "SELECT strStatus FROM tblSRExportLog WHERE intExportLogId = @p0";
        // %40prefix=…%25 decodes to @prefix=SR…%, a LIKE pattern matching both lines; reportLogId
        // ties each request to the Queued log row.
        var query = $"module=GL&name={p}&reportIdentifier={p}&reportLogId={log}&%40prefix={p}%25";
        Contains(await site.GetText("/SrReportViewer/Index?" + query), "<h2>" + p + "</h2>", "IndexPartial");
        // Index alone moves the log to Processing; the rows come only from the IndexPartial
        // request that the page refers to.
        Assert.Equal("Processing", Sql(status, log));
        // Amounts are shown with separators and two decimals (1234.5 → 1,234.50), and the footer
        // counts the 2 matched rows.
        Contains(await site.GetText("/SrReportViewer/IndexPartial?" + query), "Ledger lines", $"prefix = {p}%", p + " alpha", "1,234.50", p + " beta", "99.00", "2 row(s)");
        Assert.Equal("Completed", Sql(status, log));

        // Exports rebuild the report with the parameters kept in the session.
        var path = $"/SrReportViewer/IndexExportOverride?module=GL&name={p}&Id={p}";
        // The export URL has no @prefix of its own, so it must follow the IndexPartial request on
        // the same client.
        var csv = await Export(site, path, "csv");
        Assert.Equal(new[] { "text/csv", "Ledger lines.csv" }, File(csv));
        Assert.Contains(p + " alpha,\"1,234.50\"", await Text(csv));
        // IndexExport: toolbar (saveToWindow) and print requests only.
        path = path.Replace("Override", "");
        // format:pdf alone is neither a saveToWindow nor a print request, so the answer is 204 No
        // Content.
        Assert.Equal(HttpStatusCode.NoContent, (await Export(site, path, "format:pdf")).StatusCode);
        var pdf = await Export(site, path, "format:pdf;showPrintDialog:true");
        Assert.Equal("inline; filename=\"Ledger lines.pdf\"", pdf.Content.Headers.ContentDisposition.ToString());
        // The pattern expects the report text as a parenthesised literal string after the PDF
        // header, so it must be readable in the raw bytes.
        Assert.Matches($"^%PDF-1.4(.|\n)*\\({p} beta\\)", await Text(pdf));
        // Electron prints by query string, without DXArgument.
        Assert.Equal(new[] { "application/pdf", "Ledger lines.pdf" }, File(await site.Client.PostAsync(path + "&electronPrint=1", null)));

        log = Add("tblSRExportLog", "strStatus", "Queued");
        Assert.Equal(HttpStatusCode.InternalServerError, (await site.Get($"/SrReportViewer/IndexPartial?module=GL&name=None&reportLogId={log}")).StatusCode);
        // Status and message are joined with ": " so both columns are checked in one assertion.
        Assert.Equal("Failed: Report 'None' of module 'GL' was not found.", Sql(status, log) + ": " + Sql(status.Replace("strStatus", "strMessage"), log));
    }

    // A single report over two new accounts as of June 30: Cash 5,000.00, Payables (1,234.00), Net 3,766.00 (a July entry lies after it).
    static int FinancialReport(string p, string location = null)
    {
        // Accounts carry the run's prefix, so p-100 and p-200 match the Filter Accounts patterns
        // p-1% and p-2%. The location goes into strLocation, which the group test segments on.
        int Account(string id) => Add("tblGLAccount", "strAccountId, strLocation", p + id, location);
        var cash = Account("-100");
        Line(cash, June1, 5000);
        // The 700 debit of July 15 lies after June30, so cash must read 5,000.00, not 5,700.00.
        Line(cash, new DateTime(2024, 7, 15), 700);
        Line(Account("-200"), June1, 0, 1234);
        // i numbers both designs in one sequence: the rows get intRefNo 1 to 3 and the columns 4
        // and 5.
        int row = Add("tblFRRow", "strRowName", p), column = Add("tblFRColumn", "strColumnName", p), i = 0;
        // Net is R1+R2: 5,000.00 + (-1,234.00) = 3,766.00.
        foreach (var (name, type, accounts) in new[] { ("Cash", "Filter Accounts", p + "-1%"), ("Payables", "Filter Accounts", p + "-2%"), ("Net", "Row Calculation", "") })
            Add("tblFRRowDesign", "intRowId, intRefNo, strDescription, strRowType, strAccountsUsed, strRelatedRows", row, ++i, name, type, accounts, "R1+R2");
        foreach (var (name, type, width) in new[] { ("Description", "Row Name", 300), ("Balance", "Balance", 150) })
            Add("tblFRColumnDesign", "intColumnId, intRefNo, strColumnHeader, strColumnType, dblWidth", column, ++i, name, type, width);
        return Add("tblFRReport", "strReportName, strReportType, dtmAsOfDate, intRowId, intColumnId", p + " Balance", "Single", June30, row, column);
    }

    /// <summary>
    /// Builds a FinancialReportViewer URL with a fixed bearer token. Calls that must act on the
    /// same viewed document pass the same guid; the others pass a New() one.
    /// </summary>
    static string Fr(string action, int report, string type, int user, string guid, string asOf = "2024-06-30") =>
        $"/FinancialReportViewer/{action}?_reportid={report}&_type={type}&_asofdate={asOf}&_userid={user}&_token=Bearer%20t&_guid={guid}";

    [Fact]
    public async Task FinancialReportShowsLedgerFiguresExportsAndArchives()
    {
        using var site = new Site();
        var user = await SignIn(site);
        string p = New("FR"), guid = New();
        var report = FinancialReport(p);
        Assert.Contains("ViewerPartial", await site.GetText(Fr("Index", report, "Single", user, guid)));
        var page = await site.GetText(Fr("ViewerPartial", report, "Single", user, guid));
        Contains(page, p + " Balance", "As of June 30, 2024", "Payables", "5,000.00", "(1,234.00)", "3,766.00", "ExportReportViewerPartial");
        Assert.DoesNotContain("5,700.00", page);

        var export = Fr("ExportReportViewerPartial", report, "Single", user, guid);
        var xlsx = await Export(site, export, "xlsx");
        Assert.Equal("application/xlsx", File(xlsx)[0]);
        // The xlsx cell keeps the number itself, so (1,234.00) appears as -1234.00 in the first
        // sheet's XML.
        Assert.Contains("<v>-1234.00</v>", (await Unzip(xlsx))["xl/worksheets/sheet1.xml"]);
        // CSV: "(1,234.00)" becomes -1234.00; no report header or footer.
        var csv = await Export(site, export, "csv");
        Assert.Equal("application/csv", File(csv)[0]);
        Assert.StartsWith(p + " Balance", File(csv)[1]);
        var text = await Text(csv);
        Contains(text, "Description,Balance", "Cash,5000.00", "Payables,-1234.00", "Net,3766.00");
        foreach (var hidden in new[] { p, "As of", "Printed", "(" }) Assert.DoesNotContain(hidden, text);

        // Archives made from the session's document and read back.
        const string archives = "SELECT {0} FROM tblFRArchive WHERE intReportId = @p0 AND strGUID = @p1 AND strType = @p2";
        // The views made under this guid must already have stored an Auto archive. MAX takes the
        // newest one, and int.Parse fails if there is none.
        var archive = int.Parse(Sql(string.Format(archives, "MAX(intArchiveId)"), report, guid, "Auto"));
        Assert.Equal("OK", await site.GetText(Fr("GetCreateArchive", report, "", user, guid)));
        Assert.Equal("1", Sql(string.Format(archives, "COUNT(*)"), report, guid, "Manual"));
        Assert.Equal("OK", await site.GetText(Fr("GetArchive", archive, "", user, New())));
        Assert.Equal("FAILED Archive 987654321 was not found.", await site.GetText(Fr("GetArchive", 987654321, "", user, New())));
        // An empty _asofdate makes date parsing fail; the error comes back as "FAILED " followed
        // by the exception message.
        Assert.Equal("FAILED String was not recognized as a valid DateTime.", await site.GetText(Fr("GetCreateArchive", report, "", user, New(), "")));

        // A June entry added after archiving: the archive keeps its figures, Recalculate re-reads the ledger as of the archive's date.
        Line(Site.Scalar("SELECT intAccountId FROM tblGLAccount WHERE strAccountId = @p0", p + "-100"), June1, 100);
        Assert.Contains("5,000.00", await site.GetText(Fr("ViewerPartial", archive, "Archive", user, New())));
        Contains(await site.GetText(Fr("Index", archive, "Recalculate", user, guid, "2024-12-31")), $"_reportid={report}&", $"_archiveid={archive}'");
        // Although _asofdate is 2024-12-31, the archive's June 30 date is used. Cash is 5,000 +
        // 100 = 5,100.00 and net is 5,100 − 1,234 = 3,866.00. With December the July 700 would
        // count too, making cash 5,800.00.
        Contains(await site.GetText(Fr("ViewerPartial", report, "Recalculate", user, New(), "2024-12-31") + "&_archiveid=" + archive), "As of June 30, 2024", "5,100.00", "3,866.00");
    }

    [Fact]
    public async Task GroupReportExportsAZipWithAFilePerMember()
    {
        using var site = new Site();
        var user = await SignIn(site);
        string p = New("FG"), guid = New();
        var member = FinancialReport(p, "North");
        // p-110 matches the Cash pattern p-1% but lies in South, so only the South member picks up
        // its 250.
        Line(Add("tblGLAccount", "strAccountId, strLocation", p + "-110", "South"), June1, 250);
        var group = Add("tblFRReport", "strReportName, strReportType, dtmAsOfDate", p + " Group", "Group", June30);
        foreach (var segment in new[] { "North", "South" })
            Add("tblFRGroupsDetail", "intGroupId, intReportId, strSegmentGroup", group, member, $"[Location] = '{segment}'");
        Contains(await site.GetText(Fr("ViewerPartial", group, "Group", user, guid)), "5,000.00", "250.00");

        var zip = await Export(site, Fr("ExportReportViewerPartial", group, "Group", user, guid), "csv");
        Assert.Equal(new[] { "application/zip", p + " Group.zip" }, File(zip));
        var files = await Unzip(zip);
        // Each entry name is the member's sequence number, the member report name and its segment
        // filter, joined by underscores.
        string north = $"1_{p} Balance_[Location] = 'North'.csv", south = $"2_{p} Balance_[Location] = 'South'.csv";
        Assert.Equal(new[] { north, south }, files.Keys.OrderBy(k => k));
        Contains(files[north], "Cash,5000.00", "Payables,-1234.00");
        // South has no payables account, so Payables is 0.00 and Cash holds only the 250 debit.
        Contains(files[south], "Cash,250.00", "Payables,0.00");
    }

    [Fact]
    public async Task ArchiveOnlyReportFallsBackToTheStoredLayout()
    {
        using var site = new Site();
        var user = await SignIn(site);
        // An old archive of no stored report holding a layout (the stand-in's XML), not pages.
        const string at = "Y=\"0\" W=\"300\" H=\"20\" Visible=\"true\" Align=\"TopLeft\"";
        // Each label is 300 wide at offset x; the detail labels at 0 and 300 sit side by side and
        // become one CSV line.
        string L(string name, string text, int x = 0) => $"<Control Type=\"XRLabel\" Name=\"{name}\" Text=\"{text}\" X=\"{x}\" {at}/>";
        string B(string kind, string labels) => $"<Band Type=\"{kind}Band\" Name=\"\" Text=\"\" X=\"0\" {at}>{labels}</Band>";
        var layout = "<XtraReportsLayout DisplayName=\"Old\" PageWidth=\"850\" PageHeight=\"1100\" PaperKind=\"Letter\" Margins=\"50,50,50,50\">" + B("ReportHeader", L("t", "Old report")) +
            B("ReportFooter", L("f", "Old footer")) + B("Detail", L("lbl_1", "Payables") + L("lbl_2", "(1,234.00)", 300)) + "</XtraReportsLayout>";
        var archive = Add("tblFRArchive", "intReportId, blbReport, dtmAsOfDate", 0, Encoding.UTF8.GetBytes(layout), June30);
        var guid = New();
        Assert.Equal("OK", await site.GetText(Fr("GetArchive", archive, "", user, New())));
        Contains(await site.GetText(Fr("ViewerPartial", archive, "Archive", user, guid)), "Old report", "(1,234.00)", "Old footer");
        var csv = await Text(await Export(site, Fr("ExportReportViewerPartial", archive, "Archive", user, guid), "csv"));
        Assert.Contains("Payables,-1234.00", csv);
        // "Old" covers the header, the footer and the DisplayName, none of which may reach the
        // CSV.
        Assert.DoesNotContain("Old", csv);
    }
}
