using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.GCE.Model;

// A report of the SR report viewer: its module and name, title, and the SELECT that gives its rows (report parameters are its @-parameters).
[Table("tblSRReport")]
public class tblSRReport
{
    [Key]
    public int intReportId { get; set; }
    public string strModule { get; set; }
    public string strName { get; set; }
    public string strDescription { get; set; }
    public string strQuery { get; set; }
    public bool ysnLandscape { get; set; }
    public int intConcurrencyId { get; set; }
}

// The saved document (pages) of a built SR report, by report identifier.
[Table("tblSRReportArchive")]
public class tblSRReportArchive
{
    [Key]
    public int intReportArchiveId { get; set; }
    public int intReportId { get; set; }
    public string strReportIdentifier { get; set; }
    public byte[] blbDocument { get; set; }
    public DateTime dtmCreated { get; set; }
    public int? intEntityId { get; set; }
}

// A queued report export and its status (Queued, Processing, Completed, Failed).
[Table("tblSRExportLog")]
public class tblSRExportLog
{
    [Key]
    public int intExportLogId { get; set; }
    public int? intReportId { get; set; }
    public int? intEntityId { get; set; }
    public string strStatus { get; set; }
    public string strMessage { get; set; }
    public DateTime? dtmDateCreated { get; set; }
    public DateTime? dtmDateUpdated { get; set; }
    public int intConcurrencyId { get; set; }
}
