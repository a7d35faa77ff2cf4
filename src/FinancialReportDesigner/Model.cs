using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.FinancialReportDesigner.Model;

// A financial report: a row design and a column design as of a date; strReportType "Single" or "Group".
[Table("tblFRReport")]
public class tblFRReport
{
    [Key]
    public int intReportId { get; set; }
    public string strReportName { get; set; }
    public string strDescription { get; set; }
    public string strReportType { get; set; }
    public DateTime? dtmAsOfDate { get; set; }
    public int? intRowId { get; set; }
    public int? intColumnId { get; set; }
    public string strOrientation { get; set; }
    public double dblMarginLeft { get; set; }
    public double dblMarginRight { get; set; }
    public double dblMarginTop { get; set; }
    public double dblMarginBottom { get; set; }
    public int intConcurrencyId { get; set; }
}

[Table("tblFRRow")]
public class tblFRRow
{
    [Key]
    public int intRowId { get; set; }
    public string strRowName { get; set; }
    public int intConcurrencyId { get; set; }
}

// A row line: "Row Name", "Filter Accounts" (strAccountsUsed: account ids, a trailing % for a prefix), "Row Calculation" (strRelatedRows "R1+R2-R4") or "Blank".
[Table("tblFRRowDesign")]
public class tblFRRowDesign
{
    [Key]
    public int intRowDetailId { get; set; }
    public int intRowId { get; set; }
    public int intRefNo { get; set; }
    public string strDescription { get; set; }
    public string strRowType { get; set; }
    public string strAccountsUsed { get; set; }
    public string strRelatedRows { get; set; }
    public int intConcurrencyId { get; set; }
}

[Table("tblFRColumn")]
public class tblFRColumn
{
    [Key]
    public int intColumnId { get; set; }
    public string strColumnName { get; set; }
    public int intConcurrencyId { get; set; }
}

// A column: "Row Name", "Balance", "Period" (from the first of the as-of month), "Debit" or "Credit"; dblWidth in hundredths of an inch.
[Table("tblFRColumnDesign")]
public class tblFRColumnDesign
{
    [Key]
    public int intColumnDetailId { get; set; }
    public int intColumnId { get; set; }
    public int intRefNo { get; set; }
    public string strColumnHeader { get; set; }
    public string strColumnType { get; set; }
    public double dblWidth { get; set; }
    public int intConcurrencyId { get; set; }
}

// A member of a group report (intGroupId): a report printed for one segment (strSegmentGroup, such as "[Location] = 'North'").
[Table("tblFRGroupsDetail")]
public class tblFRGroupsDetail
{
    [Key]
    public int intGroupDetailId { get; set; }
    public int intGroupId { get; set; }
    public int intReportId { get; set; }
    public string strSegmentGroup { get; set; }
    public int? intSegmentCode { get; set; }
    public int intSort { get; set; }
}

// A level of a report hierarchy; strFilter is the segment filter it prints with.
[Table("tblFRReportHierarchyDetail")]
public class tblFRReportHierarchyDetail
{
    [Key]
    public int intReportHierarchyDetailId { get; set; }
    public int intReportHierarchyId { get; set; }
    public string strLevel { get; set; }
    public string strFilter { get; set; }
    public int intConcurrencyId { get; set; }
}

[Table("tblFRComment")]
public class tblFRComment
{
    [Key]
    public int intCommentId { get; set; }
    public int intReportId { get; set; }
    public string strUserName { get; set; }
    public DateTime? dtmAdded { get; set; }
    public string strComment { get; set; }
}

[Table("tblFRAuditLog")]
public class tblFRAuditLog
{
    [Key]
    public int intAuditLogId { get; set; }
    public int intReportId { get; set; }
    public int intEntityId { get; set; }
    public string strProcess { get; set; }
    public string strStatus { get; set; }
    public DateTime? dtmStarted { get; set; }
    public DateTime? dtmEnded { get; set; }
    public int intRecords { get; set; }
    public string strMessage { get; set; }
}

// A stored report document: its pages (or, for old archives, its layout) in blbReport.
[Table("tblFRArchive")]
public class tblFRArchive
{
    [Key]
    public int intArchiveId { get; set; }
    public int intReportId { get; set; }
    public byte[] blbReport { get; set; }
    public string strReportName { get; set; }
    public string strDescription { get; set; }
    public DateTime? dtmAsOfDate { get; set; }
    public string strGUID { get; set; }
    public int intEntityId { get; set; }
    public DateTime? dtmDateCreated { get; set; }
    public string strType { get; set; }
    public string strStatus { get; set; }
    public int? intRowId { get; set; }
    public int? intColumnId { get; set; }
    public bool? ysnDrilldown { get; set; }
    public int? intRowConcurrencyId { get; set; }
    public int? intColumnConcurrencyId { get; set; }
    public int? intHierarchyId { get; set; }
    public string strHierarchyName { get; set; }
    public int? intHierarchyConcurrencyId { get; set; }
    public int? intFromArchiveId { get; set; }
    public string strDrillFilter { get; set; }
    public int? intConcurrencyId { get; set; }
}

// What Datasource.Build gathers for a report (IReportComponent[0]).
public class ReportSetup
{
    public List<tblFRReport> IReportComponent { get; set; } = new List<tblFRReport>();
    public List<tblFRRowDesign> IReportRowComponent { get; set; } = new List<tblFRRowDesign>();
    public List<tblFRColumnDesign> IReportColumnComponent { get; set; } = new List<tblFRColumnDesign>();
    public List<tblFRComment> IReportCommentComponent { get; set; } = new List<tblFRComment>();
    public int TotalColumnWidth { get; set; }
    public DateTime AsOfDate { get; set; }
    public string SegmentFilter { get; set; }
    public string ReportType { get; set; }
    public int AuditLogId { get; set; }
}
