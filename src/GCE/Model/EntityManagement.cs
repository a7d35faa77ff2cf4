/*
 * Maps the entity tables and one contact view to classes that GCEContext registers. The rows are
 * tied together by the entity id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.GCE.Model
{
    /// <summary>
    /// SendPassword finds an entity by strEmail and mails that entity's credential.
    /// </summary>
    [Table("tblEMEntity")]
    public class tblEMEntity
    {
        [Key]
        public int intEntityId { get; set; }
        public string strName { get; set; }
        public string strEmail { get; set; }
        public bool ysnActive { get; set; }
        public string strDateFormat { get; set; }
        public string strNumberFormat { get; set; }
    }

    /// <summary>
    /// The sign-in credential of an entity. The same table is the ASP.NET Identity user
    /// (braneTra.Web.Models.ApplicationUser); strPassword holds the AES-encrypted password.
    /// </summary>
    [Table("tblEMEntityCredential")]
    public class tblEMEntityCredential
    {
        /// <summary>
        /// The key is not generated: it is the owning entity's intEntityId, so each entity has at
        /// most one credential row. SigninEntity finds the row by strUserName.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int intEntityId { get; set; }
        public string strUserName { get; set; }
        public string strPassword { get; set; }
    }

    /// <summary>Links a contact entity (intEntityContactId) to its parent entity (intEntityId).</summary>
    [Table("tblEMEntityToContact")]
    public class tblEMEntityToContact
    {
        [Key]
        public int intEntityToContactId { get; set; }
        /// <summary>
        /// Every link is nullable, so a row may lack either side.
        /// </summary>
        public int? intEntityId { get; set; }
        public int? intEntityContactId { get; set; }
        public int? intEntityLocationId { get; set; }
        public int? intEntityRoleId { get; set; }
        public bool ysnPortalAccess { get; set; }
    }

    /// <summary>
    /// Pairs an entity with a role id, and an entity can hold several of these rows.
    /// </summary>
    [Table("tblEMEntityToRole")]
    public class tblEMEntityToRole
    {
        [Key]
        public int intEntityToRoleId { get; set; }
        public int intEntityId { get; set; }
        public int intEntityRoleId { get; set; }
    }

    /// <summary>
    /// An entity may have several type rows, one for each strType.
    /// </summary>
    [Table("tblEMEntityType")]
    public class tblEMEntityType
    {
        [Key]
        public int intEntityTypeId { get; set; }
        public int intEntityId { get; set; }
        public string strType { get; set; }
    }

    /// <summary>An entity's contacts with their phone data (a view over tblEMEntityToContact and tblEMEntity).</summary>
    [Table("vyuEMEntityContact")]
    public class vyuEMEntityContact
    {
        /// <summary>
        /// The view has a two-part key, entity first and contact second. Column Order fixes that
        /// order, and neither part is generated on insert.
        /// </summary>
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int intEntityId { get; set; }
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int intEntityContactId { get; set; }
        public bool ysnDefaultContact { get; set; }
        public string strEmail { get; set; }
        public string strMobile { get; set; }
        public string strMobileLookUp { get; set; }
        public string strPhoneCountry { get; set; }
        public string strFormatCountry { get; set; }
        public string strFormatArea { get; set; }
        public string strFormatLocal { get; set; }
        /// <summary>
        /// These are nullable, so a contact can have no length or no country.
        /// </summary>
        public int? intAreaCityLength { get; set; }
        public int? intCountryId { get; set; }
    }
}
