/*
 * Maps the company's user, preference, licence, layout and related tables to classes for
 * GCEContext. Several of these classes carry only their key. Navigation properties are virtual, so
 * they load lazily.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.GCE.Model
{
    [Table("tblSMUserSecurity")]
    public class tblSMUserSecurity
    {
        /// <summary>
        /// Shares the entity's id instead of generating one, so each entity has at most one row
        /// here.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int intEntityId { get; set; }
        public string strUserName { get; set; }
        public bool ysnAdmin { get; set; }
        /// <summary>
        /// Nullable: a user with no language has no tblSMLanguage to load.
        /// </summary>
        public int? intLanguageId { get; set; }
        [ForeignKey("intLanguageId")]
        public virtual tblSMLanguage tblSMLanguage { get; set; }
    }

    [Table("tblSMUserRole")]
    public class tblSMUserRole
    {
        [Key]
        public int intUserRoleID { get; set; }
        public string strRoleType { get; set; }
    }

    [Table("tblSMCompanyPreference")]
    public class tblSMCompanyPreference
    {
        [Key]
        public int intCompanyPreferenceId { get; set; }
        public string strSMTPHost { get; set; }
        public int intSMTPPort { get; set; }
        public string strSMTPUserName { get; set; }
        public string strSMTPPassword { get; set; }
        public string strSMTPFromEmail { get; set; }
        public string strSMTPFromName { get; set; }
        /// <summary>
        /// strSMTPSsl is stored as text, not as a flag.
        /// </summary>
        public string strSMTPSsl { get; set; }
        public string strIDPSasURI { get; set; }
        public string strIDPEndpointURI { get; set; }
        public string strIDPApiKey { get; set; }
        public string strAzureApplicationInsightsInstrumentationKey { get; set; }
        /// <summary>
        /// No concurrency attribute is applied, so Entity Framework does not check this value on
        /// save.
        /// </summary>
        public int intConcurrencyId { get; set; }
    }

    [Table("tblSMEULA")]
    public class tblSMEULA
    {
        [Key]
        public int intEULAId { get; set; }
        public int intConcurrencyId { get; set; }
        /// <summary>
        /// The version is stored as text, as strEULAVersion is on acceptances.
        /// </summary>
        public string strVersionNumber { get; set; }
    }

    [Table("tblSMLicenseAcceptance")]
    public class tblSMLicenseAcceptance
    {
        [Key]
        public int intLicenseAcceptanceId { get; set; }
        /// <summary>
        /// A plain int with no navigation mapped.
        /// </summary>
        public int intEntityUserSecurityId { get; set; }
        public string strEULAVersion { get; set; }
        public DateTime dtmDateAccepted { get; set; }
    }

    [Table("tblSMLicense")]
    public class tblSMLicense
    {
        public tblSMLicense()
        {
            // Starts empty, so a licence with no module rows lists none instead of null.
            tblSMLicenseModules = new List<tblSMLicenseModule>();
        }

        [Key]
        public int intLicenseId { get; set; }
        public string strCustomer { get; set; }
        public string strCompanyId { get; set; }
        public string strDescription { get; set; }
        /// <summary>
        /// Named in the singular here; GetLicenseInfo copies it into intNumberOfUsers.
        /// </summary>
        public int intNumberOfUser { get; set; }
        public int intNumberOfAdmin { get; set; }
        public int intMaxStores { get; set; }
        public int intMaxConsignmentStores { get; set; }
        /// <summary>
        /// Both dates are non-nullable, so every licence row must have them.
        /// </summary>
        public DateTime dtmLicenseExpiration { get; set; }
        public DateTime dtmSupportExpiration { get; set; }
        public string strUniqueId { get; set; }
        /// <summary>
        /// Loaded lazily; GetLicenseInfo reads strModuleName from each module.
        /// </summary>
        public virtual ICollection<tblSMLicenseModule> tblSMLicenseModules { get; set; }
    }

    [Table("tblSMLicenseModule")]
    public class tblSMLicenseModule
    {
        [Key]
        public int intLicenseModuleId { get; set; }
        /// <summary>
        /// Matches tblSMLicense's key name, which links each module row to its licence by
        /// convention.
        /// </summary>
        public int intLicenseId { get; set; }
        public string strModuleName { get; set; }
    }

    /// <summary>
    /// Only the key is mapped, so no other column of this table can be read through the model.
    /// </summary>
    [Table("tblSMOfflineConfiguration")]
    public class tblSMOfflineConfiguration
    {
        [Key]
        public int intOfflineConfigurationId { get; set; }
    }

    /// <summary>
    /// Only the key is mapped here as well.
    /// </summary>
    [Table("tblSMMultiCompany")]
    public class tblSMMultiCompany
    {
        [Key]
        public int intMultiCompanyId { get; set; }
    }

    [Table("tblSMGridLayout")]
    public class tblSMGridLayout
    {
        [Key]
        public int intGridLayoutId { get; set; }
        public int intUserId { get; set; }
    }

    [Table("tblSMCompanyGridLayout")]
    public class tblSMCompanyGridLayout
    {
        [Key]
        public int intCompanyGridLayoutId { get; set; }
    }

    [Table("tblSMIDPSharedToken")]
    public class tblSMIDPSharedToken
    {
        [Key]
        public int intIDPSharedTokenId { get; set; }
        public string strSharedToken { get; set; }
        public string strConnectionName { get; set; }
        public string strConnectionSasURI { get; set; }
    }

    [Table("tblCRMHubspotConfig")]
    public class tblCRMHubspotConfig
    {
        [Key]
        public int intHubspotConfigId { get; set; }
        public string strHsClientId { get; set; }
        public string strHsClientSecret { get; set; }
        public string strHsi21RedirectUrl { get; set; }
        public string strHsRefreshToken { get; set; }
    }

    [Table("tblSMCompanyLocation")]
    public class tblSMCompanyLocation
    {
        [Key]
        public int intCompanyLocationId { get; set; }
        public string strLocationName { get; set; }
    }

    [Table("tblSMEntityMenuFavorite")]
    public class tblSMEntityMenuFavorite
    {
        [Key]
        public int intEntityMenuFavoriteId { get; set; }
        public int intEntityId { get; set; }
        public int intCompanyLocationId { get; set; }
        public int intMenuId { get; set; }
        public string strMenuName { get; set; }
        public string strCommand { get; set; }
        public int intSort { get; set; }
    }

    [Table("tblSMUserPreference")]
    public class tblSMUserPreference
    {
        [Key]
        public int intUserPreferenceId { get; set; }
        /// <summary>
        /// A plain int with no navigation mapped.
        /// </summary>
        public int intEntityUserSecurityId { get; set; }
        public int intConcurrencyId { get; set; }
    }
}
