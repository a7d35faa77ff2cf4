using System;
using System.Collections.Generic;
using System.Data;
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

namespace braneTra.Reports.Helper
{
    public interface ISrReportViewerBl : IDisposable
    {
        bool CheckIsNew(string reportIdentifier);
        Task<SrReportViewModel> BuildReportAsync(string module, string name, SrParameters parameters);
        SrParameters GetReportParameters(string reportIdentifier);
        Task SendIndexExportCallbackToUser(string reportIdentifier);
        void CleanupSession(string name);
    }

    /// <summary>Builds SR reports (tblSRReport: a SELECT over the company database, laid out as a table) and keeps each
    /// viewer's parameters in the session by report identifier. Built documents are archived by identifier
    /// (tblSRReportArchive) and an "archive-" identifier shows the archived one.</summary>
    public class SrReportViewerBl : ISrReportViewerBl
    {
        const string Prefix = "SrReport:";
        const float RowHeight = 20;
        readonly HttpContext _context;
        readonly GCERepository _repository = new GCERepository();

        public SrReportViewerBl(HttpContext context)
        {
            _context = context;
        }

        System.Web.SessionState.HttpSessionState Session { get { return _context?.Session; } }

        /// <summary>True (and any stale session entries of it dropped) the first time the identifier is seen.</summary>
        public bool CheckIsNew(string reportIdentifier)
        {
            if (Session == null || string.IsNullOrEmpty(reportIdentifier)) return true;
            if (Session[Prefix + "Seen:" + reportIdentifier] != null) return false;
            CleanupSession(reportIdentifier);
            Session[Prefix + "Seen:" + reportIdentifier] = DateTime.Now;
            return true;
        }

        public SrParameters GetReportParameters(string reportIdentifier)
        {
            var stored = Session?[Prefix + "Parameters:" + reportIdentifier] as SrParameters;
            return stored ?? new SrParameters { ReportIdentifier = reportIdentifier, IsArchive = (reportIdentifier ?? "").StartsWith("archive-") };
        }

        public void CleanupSession(string name)
        {
            if (Session == null) return;
            foreach (var key in Session.Keys.Cast<string>().Where(k => k.StartsWith(Prefix) && (string.IsNullOrEmpty(name) || k.EndsWith(":" + name))).ToList())
                Session.Remove(key);
        }

        public Task<SrReportViewModel> BuildReportAsync(string module, string name, SrParameters parameters)
        {
            parameters = parameters ?? new SrParameters();
            if (string.IsNullOrEmpty(parameters.ReportIdentifier)) parameters.ReportIdentifier = Guid.NewGuid().ToString("N");
            if (Session != null) Session[Prefix + "Parameters:" + parameters.ReportIdentifier] = parameters;
            var previous = HttpContext.Current;
            if (previous == null) HttpContext.Current = _context; // the company is read from the request
            try
            {
                var definition = _repository.GetQuery<tblSRReport>().FirstOrDefault(r => r.strModule == module && r.strName == name);
                if (definition == null) throw new InvalidOperationException("Report '" + name + "' of module '" + module + "' was not found.");
                var key = Regex.Replace(parameters.ReportIdentifier, "^(archive-)+", "");
                var report = new XtraReport { DisplayName = string.IsNullOrEmpty(definition.strDescription) ? name : definition.strDescription };
                var archive = _repository.GetQuery<tblSRReportArchive>().Where(a => a.intReportId == definition.intReportId && a.strReportIdentifier == key)
                    .OrderByDescending(a => a.intReportArchiveId).FirstOrDefault();
                if (parameters.IsArchive)
                {
                    if (archive == null) throw new InvalidOperationException("Report '" + name + "' has no archive '" + key + "'.");
                    PrintingSystemAccessor.LoadVirtualDocument(report.PrintingSystem, new MemoryStream(archive.blbDocument));
                }
                else
                {
                    Layout(report, definition, parameters);
                    report.CreateDocument();
                    if (archive == null) _repository.AddNew(archive = new tblSRReportArchive { intReportId = definition.intReportId, strReportIdentifier = key });
                    using (var pages = new MemoryStream())
                    {
                        PrintingSystemAccessor.SaveIndependentPages(report.PrintingSystem, pages);
                        archive.blbDocument = pages.ToArray();
                    }
                    archive.dtmCreated = DateTime.Now;
                    archive.intEntityId = Security.GetEntityId();
                    _repository.Save();
                }
                return Task.FromResult(new SrReportViewModel { Module = module, Name = name, Parameters = parameters, Report = report });
            }
            finally
            {
                if (previous == null) HttpContext.Current = null;
            }
        }

        /// <summary>Title, parameters and print date; column names on each page; one line per row of the report's query.</summary>
        void Layout(XtraReport report, tblSRReport definition, SrParameters parameters)
        {
            List<string> names;
            var rows = Query(definition.strQuery, parameters.Parameters, out names);
            if (definition.ysnLandscape) { report.PageWidth = 1100; report.PageHeight = 850; }
            float width = report.PageWidth - report.Margins.Left - report.Margins.Right, column = width / Math.Max(1, names.Count);
            Func<string, float, float, float, XRLabel> label = (text, x, y, w) => new XRLabel { Text = text, LocationFloat = new PointFloat(x, y), WidthF = w, HeightF = RowHeight };

            var header = new ReportHeaderBand { HeightF = 3 * RowHeight };
            header.Controls.Add(label(report.DisplayName, 0, 0, width));
            header.Controls.Add(label(string.Join(", ", parameters.Parameters.Select(p => p.Key + " = " + p.Value)), 0, RowHeight, width));
            header.Controls.Add(label("Printed " + Format(DateTime.Now, parameters), 0, 2 * RowHeight, width));
            var pageHeader = new PageHeaderBand { HeightF = RowHeight + 5 };
            pageHeader.Controls.AddRange(names.Select((n, i) => label(n, i * column, 0, column)));
            var detail = new DetailBand { HeightF = rows.Count * RowHeight };
            for (var r = 0; r < rows.Count; r++)
                for (var c = 0; c < names.Count; c++)
                {
                    var value = rows[r][c];
                    var cell = label(Format(value, parameters), c * column, r * RowHeight, column);
                    if (value is decimal || value is double || value is float || value is int || value is long || value is short) cell.TextAlignment = TextAlignment.TopRight;
                    detail.Controls.Add(cell);
                }
            var footer = new ReportFooterBand { HeightF = 2 * RowHeight };
            footer.Controls.Add(label(rows.Count + " row(s)", 0, RowHeight, width));
            report.Bands.AddRange(new Band[] { header, pageHeader, detail, footer });
        }

        /// <summary>Runs the report's SELECT with its @-parameters (missing ones are NULL).</summary>
        List<object[]> Query(string sql, Dictionary<string, string> values, out List<string> names)
        {
            var connection = _repository.ContextManager.Database.Connection;
            var opened = connection.State != System.Data.ConnectionState.Open;
            if (opened) connection.Open();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var name in Regex.Matches(sql, @"@(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@" + name;
                        string value;
                        parameter.Value = values.TryGetValue(name, out value) && value != null ? (object)value : DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    var rows = new List<object[]>();
                    using (var reader = command.ExecuteReader())
                    {
                        names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                    return rows;
                }
            }
            finally
            {
                if (opened) connection.Close();
            }
        }

        /// <summary>A value as text in the company's formats (.NET format strings; numbers default to #,##0.00).</summary>
        public static string Format(object value, SrParameters parameters)
        {
            if (value == null || value == DBNull.Value) return "";
            bool date = value is DateTime, number = value is decimal || value is double || value is float;
            if (!date && !number) return Convert.ToString(value, CultureInfo.InvariantCulture);
            var format = date ? parameters.DateFormat : parameters.NumberFormat;
            var fallback = date ? "d" : "#,##0.00";
            try { return ((IFormattable)value).ToString(string.IsNullOrEmpty(format) ? fallback : format, CultureInfo.InvariantCulture); }
            catch (FormatException) { return ((IFormattable)value).ToString(fallback, CultureInfo.InvariantCulture); }
        }

        /// <summary>Tells the user's pages, through the notification hub, that the export of the report is done.</summary>
        public async Task SendIndexExportCallbackToUser(string reportIdentifier)
        {
            var request = _context.Request;
            var path = request.ApplicationPath == "/" ? "" : request.ApplicationPath;
            var url = request.Url.Scheme + "://" + request.Url.Authority + path + "/signalr";
            try
            {
                using (var connection = new HubConnection(url, "Authorization=Bearer " + Security.GetAuthorizationToken(), false))
                {
                    var hub = connection.CreateHubProxy("NotificationHub");
                    var start = connection.Start();
                    if (await Task.WhenAny(start, Task.Delay(5000)) != start || connection.State != Microsoft.AspNet.SignalR.Client.ConnectionState.Connected) return;
                    await hub.Invoke("SendIndexExportCallback", reportIdentifier);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("SR report export callback for {0} not sent: {1}", reportIdentifier, ex.Message);
            }
        }

        public void Dispose()
        {
            _repository.Dispose();
        }
    }
}
