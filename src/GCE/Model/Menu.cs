using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.GCE.Model
{
    /// <summary>
    /// Menu rows per user and company location. Short names as the client reads them:
    /// m module, n label, o original label, c command, t type, l icon, s sort, mid menu id,
    /// cc company code ('' = all companies). Read only.
    /// </summary>
    [Table("vyuSMUserRoleMenuLocationMVC")]
    public class vyuSMUserRoleMenuLocationMVC
    {
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int intEntityId { get; set; }
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int intCompanyLocationId { get; set; }
        [Key, Column(Order = 2), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int mid { get; set; }
        public int intParentMenuId { get; set; }
        public bool ysnVisible { get; set; }
        public string strCategory { get; set; }
        public int? s { get; set; }
        public string cc { get; set; }
        public string m { get; set; }
        public string n { get; set; }
        public string o { get; set; }
        public string c { get; set; }
        public string t { get; set; }
        public string l { get; set; }
    }

    /// <summary>Menu rows per user role; same short names as vyuSMUserRoleMenuLocationMVC. Read only.</summary>
    [Table("vyuSMUserRoleMenuSubRoleMVC")]
    public class vyuSMUserRoleMenuSubRoleMVC
    {
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int intUserRoleId { get; set; }
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int mid { get; set; }
        public int intParentMenuId { get; set; }
        public bool ysnVisible { get; set; }
        public string strCategory { get; set; }
        public int? s { get; set; }
        public string m { get; set; }
        public string n { get; set; }
        public string o { get; set; }
        public string c { get; set; }
        public string t { get; set; }
        public string l { get; set; }
    }
}
