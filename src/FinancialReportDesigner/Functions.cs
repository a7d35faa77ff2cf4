using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using braneTra.FinancialReportDesigner.Model;
using braneTra.GCE.BusinessLayer;

namespace braneTra.FinancialReportDesigner.Datasource;

// Reads and writes the financial report designer's records in the current company's database.
public class Functions
{
    // One report to print: a report (or a group member, intReportDetailId) as of a date.
    public class tblFRReportFields
    {
        public int intReportId { get; set; }
        public int intReportDetailId { get; set; }
        public DateTime? dtmAsOfDate { get; set; }
        public DateTime? dtmDateCreated { get; set; }
        public int? intSegmentCode { get; set; }
        public string strReportName { get; set; }
        public string strSegmentGroup { get; set; }
        public string strGroupName { get; set; }
    }

    static T Use<T>(Func<GCERepository, T> action)
    {
        using var repository = new GCERepository();
        return action(repository);
    }

    static IQueryable<T> Q<T>(GCERepository r) where T : class => r.GetQuery<T>().AsNoTracking();

    public List<tblFRReport> GetRecordReport(int reportId) => Use(r => Q<tblFRReport>(r).Where(x => x.intReportId == reportId).ToList());

    public List<tblFRRow> GetRecordRow(int rowId) => Use(r => Q<tblFRRow>(r).Where(x => x.intRowId == rowId).ToList());

    public List<tblFRColumn> GetRecordColumn(int columnId) => Use(r => Q<tblFRColumn>(r).Where(x => x.intColumnId == columnId).ToList());

    public List<tblFRReportHierarchyDetail> GetRecordHierarchyDetail(int hierarchyDetailId) =>
        Use(r => Q<tblFRReportHierarchyDetail>(r).Where(x => x.intReportHierarchyDetailId == hierarchyDetailId).ToList());

    // The members of a group report in their order, each with the group's as-of date (else its own).
    public List<tblFRReportFields> GetRecordReportGroup(int groupReportId) => Use(r =>
    {
        var group = Q<tblFRReport>(r).FirstOrDefault(x => x.intReportId == groupReportId) ?? throw new InvalidOperationException($"Financial report {groupReportId} was not found.");
        var details = Q<tblFRGroupsDetail>(r).Where(x => x.intGroupId == groupReportId).OrderBy(x => x.intSort).ThenBy(x => x.intGroupDetailId).ToList();
        if (details.Count == 0) throw new InvalidOperationException($"Group report '{group.strReportName}' has no reports.");
        var ids = details.Select(d => d.intReportId).ToList();
        var members = Q<tblFRReport>(r).Where(x => ids.Contains(x.intReportId)).ToDictionary(x => x.intReportId);
        tblFRReport Member(int id) => members.TryGetValue(id, out var m) ? m : null;
        return details.Select(d => new tblFRReportFields
        {
            intReportId = d.intReportId, intReportDetailId = d.intGroupDetailId, dtmAsOfDate = group.dtmAsOfDate ?? Member(d.intReportId)?.dtmAsOfDate,
            intSegmentCode = d.intSegmentCode, strReportName = Member(d.intReportId)?.strReportName, strSegmentGroup = d.strSegmentGroup, strGroupName = group.strReportName
        }).ToList();
    });

    // The archive archiveId, else id; throws when there is none.
    public tblFRArchive GetArchive(int id, string type, int archiveId = 0)
    {
        var key = archiveId != 0 ? archiveId : id;
        return Use(r => Q<tblFRArchive>(r).FirstOrDefault(x => x.intArchiveId == key)) ?? throw new InvalidOperationException($"Archive {key} was not found.");
    }

    public int AddArchive(tblFRArchive archive) => Use(r =>
    {
        r.AddNew(archive);
        r.Save();
        return archive.intArchiveId;
    });

    // The latest archive of the report at the hierarchy level as of the date, or 0.
    public int getintArchiveId(int hierarchyId, int reportId, DateTime asOfDate) => Use(r => Q<tblFRArchive>(r)
        .Where(x => x.intReportId == reportId && x.intHierarchyId == hierarchyId && x.dtmAsOfDate == asOfDate).OrderByDescending(x => x.intArchiveId).Select(x => x.intArchiveId).FirstOrDefault());

    // The accounts filter of a row line (what a drill-down of it shows).
    public string getstrRowFilter(int rowDetailId) =>
        Use(r => Q<tblFRRowDesign>(r).Where(x => x.intRowDetailId == rowDetailId).Select(x => x.strAccountsUsed).FirstOrDefault()) ?? "";

    // The segment filter of a hierarchy level, which its reports print with.
    public string RetrieveHierarchyParam(int hierarchyDetailId) =>
        Use(r => Q<tblFRReportHierarchyDetail>(r).Where(x => x.intReportHierarchyDetailId == hierarchyDetailId).Select(x => x.strFilter).FirstOrDefault()) ?? "";
}
