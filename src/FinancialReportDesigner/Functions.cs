using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using braneTra.FinancialReportDesigner.Model;
using braneTra.GCE.BusinessLayer;

namespace braneTra.FinancialReportDesigner.Datasource
{
    /// <summary>Reads and writes the financial report designer's records (reports, rows, columns, groups, hierarchy
    /// levels, archives) in the current company's database.</summary>
    public class Functions
    {
        /// <summary>One report to print: a report (or a group member, intReportDetailId) as of a date.</summary>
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
            using (var repository = new GCERepository()) return action(repository);
        }

        public List<tblFRReport> GetRecordReport(int reportId)
        {
            return Use(r => r.GetQuery<tblFRReport>().AsNoTracking().Where(x => x.intReportId == reportId).ToList());
        }

        public List<tblFRRow> GetRecordRow(int rowId)
        {
            return Use(r => r.GetQuery<tblFRRow>().AsNoTracking().Where(x => x.intRowId == rowId).ToList());
        }

        public List<tblFRColumn> GetRecordColumn(int columnId)
        {
            return Use(r => r.GetQuery<tblFRColumn>().AsNoTracking().Where(x => x.intColumnId == columnId).ToList());
        }

        public List<tblFRReportHierarchyDetail> GetRecordHierarchyDetail(int hierarchyDetailId)
        {
            return Use(r => r.GetQuery<tblFRReportHierarchyDetail>().AsNoTracking().Where(x => x.intReportHierarchyDetailId == hierarchyDetailId).ToList());
        }

        /// <summary>The members of a group report, in their order, each with the group's as-of date (else its own).</summary>
        public List<tblFRReportFields> GetRecordReportGroup(int groupReportId)
        {
            return Use(r =>
            {
                var group = r.GetQuery<tblFRReport>().AsNoTracking().FirstOrDefault(x => x.intReportId == groupReportId);
                if (group == null) throw new InvalidOperationException("Financial report " + groupReportId + " was not found.");
                var details = r.GetQuery<tblFRGroupsDetail>().AsNoTracking().Where(x => x.intGroupId == groupReportId)
                    .OrderBy(x => x.intSort).ThenBy(x => x.intGroupDetailId).ToList();
                if (details.Count == 0) throw new InvalidOperationException("Group report '" + group.strReportName + "' has no reports.");
                var ids = details.Select(d => d.intReportId).Distinct().ToList();
                var members = r.GetQuery<tblFRReport>().AsNoTracking().Where(x => ids.Contains(x.intReportId)).ToDictionary(x => x.intReportId);
                return details.Select(d =>
                {
                    tblFRReport member;
                    members.TryGetValue(d.intReportId, out member);
                    return new tblFRReportFields
                    {
                        intReportId = d.intReportId,
                        intReportDetailId = d.intGroupDetailId,
                        dtmAsOfDate = group.dtmAsOfDate ?? member?.dtmAsOfDate,
                        intSegmentCode = d.intSegmentCode,
                        strReportName = member?.strReportName,
                        strSegmentGroup = d.strSegmentGroup,
                        strGroupName = group.strReportName
                    };
                }).ToList();
            });
        }

        /// <summary>The archive with the id (archiveId when given, else id); throws when there is none.</summary>
        public tblFRArchive GetArchive(int id, string type, int archiveId = 0)
        {
            var key = archiveId != 0 ? archiveId : id;
            var archive = Use(r => r.GetQuery<tblFRArchive>().AsNoTracking().FirstOrDefault(x => x.intArchiveId == key));
            if (archive == null) throw new InvalidOperationException("Archive " + key + " was not found.");
            return archive;
        }

        public int AddArchive(tblFRArchive archive)
        {
            return Use(r =>
            {
                r.AddNew(archive);
                r.Save();
                return archive.intArchiveId;
            });
        }

        /// <summary>The latest archive of the report at the hierarchy level as of the date, or 0.</summary>
        public int getintArchiveId(int hierarchyId, int reportId, DateTime asOfDate)
        {
            return Use(r => r.GetQuery<tblFRArchive>().AsNoTracking()
                .Where(x => x.intReportId == reportId && x.intHierarchyId == hierarchyId && x.dtmAsOfDate == asOfDate)
                .OrderByDescending(x => x.intArchiveId).Select(x => x.intArchiveId).FirstOrDefault());
        }

        /// <summary>The accounts filter of a row line (what a drill-down of it shows).</summary>
        public string getstrRowFilter(int rowDetailId)
        {
            return Use(r => r.GetQuery<tblFRRowDesign>().AsNoTracking().Where(x => x.intRowDetailId == rowDetailId)
                .Select(x => x.strAccountsUsed).FirstOrDefault()) ?? "";
        }

        /// <summary>The segment filter of a hierarchy level, the parameter its reports print with.</summary>
        public string RetrieveHierarchyParam(int hierarchyDetailId)
        {
            return Use(r => r.GetQuery<tblFRReportHierarchyDetail>().AsNoTracking().Where(x => x.intReportHierarchyDetailId == hierarchyDetailId)
                .Select(x => x.strFilter).FirstOrDefault()) ?? "";
        }
    }
}
