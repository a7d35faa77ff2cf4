/*
 * Reads a financial report's definition through a fresh GCERepository and turns it into the
 * ReportSetup that FRCore lays out, then records the start of the run in tblFRAuditLog. Build
 * chooses the as-of date and segment and loads rows and columns in intRefNo order. For a
 * drill-down it replaces the row list with one row per matching account plus a total.
 * Functions.updateAuditLog later finds that log row by the AuditLogId that Build returns, and
 * closes it.
 */
using System;
using System.Data.Entity;
using System.Linq;
using braneTra.FinancialReportDesigner.Model;
using braneTra.GCE.BusinessLayer;

namespace braneTra.FinancialReportDesigner.Datasource
{
    // Gathers what a financial report prints (ReportSetup) and opens its audit-log row.
    public class Datasource
    {
        // type: Single, Group, Recalculate, DrillDown (field.intReportDetailId is the row line drilled into), ...; param: a segment filter (else the member's).
        public ReportSetup Build(int reportId, string type, Functions.tblFRReportFields field, string process, string param)
        {
            using var repository = new GCERepository();
            var report = repository.GetQuery<tblFRReport>().AsNoTracking().FirstOrDefault(x => x.intReportId == reportId) ?? throw new InvalidOperationException($"Financial report {reportId} was not found.");
            // The as-of date falls back from the field to the report to today, with the time
            // dropped. The segment uses param unless it is blank or the literal "undefined".
            var setup = new ReportSetup
            {
                ReportType = type ?? "", IReportComponent = [report], AsOfDate = (field?.dtmAsOfDate ?? report.dtmAsOfDate ?? DateTime.Today).Date,
                SegmentFilter = !string.IsNullOrWhiteSpace(param) && param != "undefined" ? param : field?.strSegmentGroup
            };
            var rows = repository.GetQuery<tblFRRowDesign>().AsNoTracking().Where(x => x.intRowId == report.intRowId).OrderBy(x => x.intRefNo).ToList();
            // Any type that starts with DrillDown takes this path, and this path needs a non-null
            // field.
            if (setup.ReportType.StartsWith("DrillDown"))
            {
                var line = rows.FirstOrDefault(x => x.intRowDetailId == field.intReportDetailId) ?? throw new InvalidOperationException($"Row line {field.intReportDetailId} is not in report '{report.strReportName}'.");
                // All GL accounts are read and then filtered in memory with Ledger.Matches against
                // the drilled line's strAccountsUsed. The matches are numbered 1, 2, ... in
                // strAccountId order.
                rows = repository.GetQuery<GCE.Model.tblGLAccount>().AsNoTracking().OrderBy(x => x.strAccountId).ToList().Where(a => Ledger.Matches(line.strAccountsUsed, a.strAccountId))
                    .Select((a, i) => new tblFRRowDesign { intRefNo = i + 1, strRowType = "Filter Accounts", strAccountsUsed = a.strAccountId, strDescription = a.strAccountId + " " + a.strDescription }).ToList();
                // The total row adds up every account row. With three matches it is row 4 with
                // strRelatedRows "R1+R2+R3"; with no matches it is row 1 with an empty sum.
                rows.Add(new tblFRRowDesign { intRefNo = rows.Count + 1, strRowType = "Row Calculation", strDescription = "Total " + line.strDescription, strRelatedRows = string.Join("+", rows.Select(x => "R" + x.intRefNo)) });
            }
            setup.IReportRowComponent = rows;
            var columns = repository.GetQuery<tblFRColumnDesign>().AsNoTracking().Where(x => x.intColumnId == report.intColumnId).OrderBy(x => x.intRefNo).ToList();
            if (columns.Count == 0)
                columns = [new() { intRefNo = 1, strColumnType = "Row Name", strColumnHeader = "Description", dblWidth = 350 }, new() { intRefNo = 2, strColumnType = "Balance", strColumnHeader = "Balance", dblWidth = 150 }];
            // A width of zero or less becomes 100. So columns of 0, 150.5 and 100 give
            // TotalColumnWidth Ceiling(350.5) = 351.
            columns.Where(c => c.dblWidth <= 0).ToList().ForEach(c => c.dblWidth = 100);
            setup.IReportColumnComponent = columns;
            setup.TotalColumnWidth = (int)Math.Ceiling(columns.Sum(c => c.dblWidth));
            setup.IReportCommentComponent = repository.GetQuery<tblFRComment>().AsNoTracking().Where(x => x.intReportId == reportId).OrderBy(x => x.dtmAdded).ToList();
            // intRecords is the final row count, which includes a drill-down's total row.
            var log = new tblFRAuditLog
            {
                intReportId = reportId, intEntityId = global::braneTra.Common.Security.GetEntityId(), strProcess = type, strStatus = "StartProcess", dtmStarted = DateTime.Now,
                intRecords = rows.Count, strMessage = process ?? ""
            };
            repository.AddNew(log);
            repository.Save();
            // The log id is read after Save, once the row has been stored.
            setup.AuditLogId = log.intAuditLogId;
            return setup;
        }
    }
}

namespace braneTra.FinancialReportDesigner.BusinessLayer.Common
{
    public class Functions
    {
        // Closes (or moves on) a report run's audit-log row.
        public void updateAuditLog(int auditLogId, string status, int records, string message)
        {
            using var repository = new GCERepository();
            // The row is read tracked, so Save writes the edits below. An unknown id is ignored.
            var log = repository.GetQuery<tblFRAuditLog>().FirstOrDefault(x => x.intAuditLogId == auditLogId);
            if (log == null) return;
            log.strStatus = status;
            log.dtmEnded = DateTime.Now;
            // A records value of 0 keeps the count that Build stored, and an empty message keeps
            // the earlier message. The status and end time change on every call.
            if (records != 0) log.intRecords = records;
            if (!string.IsNullOrEmpty(message)) log.strMessage = message;
            repository.Save();
        }
    }
}
