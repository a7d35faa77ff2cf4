using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.GCE.Model;

[Table("tblGLAccount")]
public class tblGLAccount
{
    [Key]
    public int intAccountId { get; set; }
    public string strAccountId { get; set; }
    public string strDescription { get; set; }
    public string strLocation { get; set; }
}

// A general-ledger posting; an account's balance is the sum of debit less credit of its posted rows.
[Table("tblGLDetail")]
public class tblGLDetail
{
    [Key]
    public int intGLDetailId { get; set; }
    public int intAccountId { get; set; }
    public DateTime dtmDate { get; set; }
    public decimal dblDebit { get; set; }
    public decimal dblCredit { get; set; }
    public bool ysnIsUnposted { get; set; }
    public string strDescription { get; set; }
}
