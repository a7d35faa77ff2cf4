/*
 * Holds a signed-in user's profile, session, security, licensing, localization and permission data
 * as one object, with small models for entity-contact links, company locations, license records
 * and announcements. Almost every member is an auto-property with no logic. The constructor seeds
 * a few defaults, and CurrentPortalEntity derives the first entity link from tblEntityToContacts.
 * CompanyLocationViewModel builds a combined id-and-name string. Nothing here loads or validates
 * data; callers fill the properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;
using braneTra.GCE.Model;
using braneTra.GCE.BusinessLayer;

namespace braneTra.Web.Models
{
    public class UserViewModel
    {
        /// <summary>
        /// Starts as the success text, so a model whose message is never set still reports a
        /// successful login. Any assignment replaces it, including null.
        /// </summary>
        private string _loginMessage = "Login Successful!";
        public string LoginMessage
        {
            get
            {
                return _loginMessage;
            }
            set
            {
                _loginMessage = value;
            }
        }
        public int intEntityUserSecurityId { get; set; }
        /// <summary>
        /// Nullable ints such as this stay null until set, which callers can tell apart from an
        /// explicit zero.
        /// </summary>
        public int? intUserRoleId { get; set; }
        public int ConcurrencyId { get; set; }
        public string strUserName { get; set; }
        public string strJIRAUserName { get; set; }
        public string strFullName { get; set; }
        public string strFirstName { get; set; }
        public string strMiddleName { get; set; }
        public string strLastName { get; set; }
        public string strUserRole { get; set; }
        public string strType { get; set; }
        public string strServer { get; set; }
        public string strDatabase { get; set; }
        public string strDate { get; set; }
        public string strVersion { get; set; }
        public string strSessionID { get; set; }
        public bool ysnDisabled { get; set; }
        public bool? ysnAdmin { get; set; }
        public string strMobile { get; set; }
        public string strMobileLookUp { get; set; }
        public string strEmail { get; set; }
        public string strApiKey { get; set; }
        public string strApiSecret { get; set; }
        public bool ysnApiDisabled { get; set; }
        public string strTFACodeNotifMedium { get; set; }
        public bool ysnTFAEnabled { get; set; }
        public bool ysnTFATokenValid { get; set; }
        public string Company { get; set; }
        public string CompanyName { get; set; }
        public string AcuAlias { get; set; }
        public string AcuServerVersion { get; set; }
        public string TMAlias { get; set; }
        public string DrilldownAlias { get; set; }
        public string AcuPath { get; set; }
        public string UserDetails { get; set; }
        public string CTLMaster { get; set; }
        public string COCTMaster { get; set; }
        public string UserDefaultStoreNo { get; set; }
        public bool COCTL_HO { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so it reads as DateTime.MinValue until a caller assigns it. The
        /// same holds for the business-hours and license dates below.
        /// </summary>
        public DateTime PetroBusinessDate { get; set; }
        public string strDashboardRole { get; set; }
        public int? intCompanyLocationId { get; set; }
        public string strCompanyLocation { get; set; }
        public int? intScaleSetupId { get; set; }
        public bool ysnUnrestricted { get; set; }
        public bool ysnStoreManager { get; set; }
        public bool ysnStoreDPRDetail { get; set; }
        /// <summary>
        /// The only nullable flag in this file with an initializer. It starts as false, while
        /// ysnAdmin, the monitoring flags and the other bool? members start as null.
        /// </summary>
        public bool? ysnPitOperator { get; set; } = false;
        public bool? ysnEnableMonitoring { get; set; }
        public bool? EnableFrontEndMonitoring { get; set; }
        public string MonitorId { get; set; }


        /// <summary>
        /// The Display attribute gives the label that data-annotation-aware UI helpers show for
        /// this property. The constructor makes it non-null.
        /// </summary>
        [Display(Name = "Company Location")]
        public CompanyLocationViewModel CurrentCompanyLocation { get; set; }
        /// <summary>
        /// Unlike Languages, this collection, LicenseRegistration and Announcements are left null
        /// by the constructor.
        /// </summary>
        public IEnumerable<CompanyLocationViewModel> CompanyLocations { get; set; }
        public IEnumerable<braneTra.GCE.Model.tblSMLanguage> Languages { get; set; }
        public IEnumerable<LicenseInfoViewModel> LicenseRegistration { get; set; }
        public IEnumerable<AnnouncementViewModel> Announcements { get; set; }
        /// <summary>
        /// Creates an empty current location (id 0, null name) and empty license-acceptance,
        /// book-permission and language collections. It also sets GridLayoutVersion to 181 and a
        /// fresh GUID string for searchScreenUID. Every other reference property stays null until a
        /// caller sets it.
        /// </summary>
        public UserViewModel() {
            CurrentCompanyLocation = new CompanyLocationViewModel();
            tblSMLicenseAcceptances = new List<tblSMLicenseAcceptance>();
            tblSMUserSecurityBookPermissions = new List<braneTra.Common.BookPermission>();
            GridLayoutVersion = 181;
            // NewGuid gives each instance its own identifier, so two models built back to back
            // still differ.
            searchScreenUID = Guid.NewGuid().ToString();
            Languages = new List<braneTra.GCE.Model.tblSMLanguage>();
        }
        public ICollection<braneTra.GCE.Model.tblSMLicenseAcceptance> tblSMLicenseAcceptances { get; set; }
        /// <summary>
        /// The constructor does not create this collection or the permission and translation
        /// collections after it, so code reading them must expect null. Only
        /// tblSMLicenseAcceptances and tblSMUserSecurityBookPermissions start empty.
        /// </summary>
        public ICollection<braneTra.GCE.BusinessLayer.LanguageTranslationLight> PageLabels { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.LanguageTranslationHistory> LanguageTranslationHistories { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.LanguageTranslationHomepage> LanguageTranslationHomePage { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.LanguageTranslationLabel> LanguageTranslationLabel { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.ScreenPermission> ScreenPermissions { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.ScreenPermissionUserRole> ScreenPermissionUserRoles { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.MasterContactMenu> MasterContactMenus { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.MenuPermission> MenuPermissions { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.MenuPermissionUserRole> MenuPermissionUserRoles { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.ControlPermission> ControlPermissions { get; set; }
        public ICollection<braneTra.GCE.BusinessLayer.ControlPermissionUserRole> ControlPermissionUserRoles { get; set; }
        public ICollection<braneTra.Common.BookPermission> tblSMUserSecurityBookPermissions { get; set; }
        public string LoginType { get; set; }
        public int EntityId { get; set; }
        public int ContactId { get; set; }
        public bool ysnPortalAccess { get; set; }
        public bool ysnSecurityPolicyUpdated { get; set; }
        public string policyErrorMessage { get; set; }
        public int intDisplayPasswordExpirationWarn { get; set; }

        /// <summary>
        /// Null until assigned; CurrentPortalEntity depends on it.
        /// </summary>
        public ICollection<vyuEntityToContact> tblEntityToContacts { get; set; }

        /// <summary>
        /// Computed on every read, with no setter or caching. It returns null when
        /// tblEntityToContacts is null or empty, and otherwise the first element in the
        /// collection's own order. For example, links for entities 7 then 9 yield the entity-7
        /// link.
        /// </summary>
        public vyuEntityToContact CurrentPortalEntity
        {
            get
            {
                var result = tblEntityToContacts;
                if (result == null) return null;
                return result.FirstOrDefault();
            }
        }

        public int ContactLocationId { get; set; }
        public int ContactContactId { get; set; }
        public int? ContactParentId { get; set; }
        public string ContactParentName { get; set; }
        public string ContactParentEntityNo { get; set; }
        public string[] EntityTypes { get; set; }
        public byte[] imgPhoto { get; set; }
        public string strLocationNumber { get; set; }
        public string strLocationName { get; set; }
        public bool ysnOriginAvailable { get; set; }
        public bool? ysnInterCompany { get; set; }
        public bool? ysnImposeReversalTransaction { get; set; }
        public bool ysnInvalid { get; set; }
        public bool ysnLicense { get; set; }
        public bool ysnLicenseExpired { get; set; }
        public bool ysnSupportExpired { get; set; }
        public int intDaysBeforeLicenseExpiration { get; set; }
        public int intDaysBeforeSupportExpiration { get; set; }
        public int intAllowedUsersAvailable { get; set; }
        public int intAllowedNumberOfAdmin { get; set; }
        public int? intRank { get; set; }
        public bool WithPermissionsApplied { get; set; }
        public string GoogleSiteKey { get; set; }
        public string strDateFormat { get; set; }
        public string strNumberFormat { get; set; }
        public string strAfterHoursLogin { get; set; }
        public bool ysnApplyAfterHoursLogin { get; set; }
        public int intSupervisorId { get; set; }
        /// <summary>
        /// The DateTime and string forms of the start and end times are separate properties.
        /// Setting one never updates the other, so callers must keep the pairs consistent.
        /// </summary>
        public DateTime dtmBusHoursStartTime { get; set; }
        public string strBusHoursStartTime { get; set; }
        public DateTime dtmBusHoursEndTime { get; set; }
        public string strBusHoursEndTime { get; set; }
        public int intRemainingMinutes { get; set; }
        public int intReqCaptchaAfter { get; set; }
        public int intInvalidAttempt { get; set; }
        public int intLockIdleUserAfter { get; set; }
        public bool ysnPasswordExpired { get; set; }
        public bool ysnAllowUserToChangePassword { get; set; }
        public int intPasswordExpires { get; set; }
        public int intDaysBeforePasswordExpiration { get; set; }
        public bool ysnLockedOut { get; set; }
        public bool ysnRequiredTFA { get; set; }
        /// <summary>
        /// A contact record here, not a format string; it is null until set.
        /// </summary>
        public vyuEMEntityContact PhoneNumberFormat { get; set; }
        public bool ysnWindows { get; set; }
        public bool ysniRely { get; set; }
        public string OS { get; set; }
        public string Browser { get; set; }
        public int GridLayoutConcurrencyId { get; set; }
        public int CompanyGridLayoutConcurrencyId { get; set; }
        public string strDriverNumber { get; set; }
        public CompanyPreferenceViewModel CompanyPreference { get; set; }
        public UserPreferenceViewModel UserPreference { get; set; }

        public string token { get; set; }
        public string refreshToken { get; set; }

        public bool IsMultiCompany { get; set; }

        /// <summary>
        /// Nullable, but the constructor sets it to 181, so it is null only if a caller clears it.
        /// </summary>
        public int? GridLayoutVersion { get; set; }
        public int intSignatureId { get; set; }
        public int? intLanguageId { get; set; }
        public string strLanguage { get; set; }
        public bool ysnLanguageTranslationEnabled { get; set; }
        public bool ysnDefaultLanguage { get; set; }

        /// <summary>
        /// Filled with a new GUID by the constructor; any assignment replaces that generated value.
        /// </summary>
        public string searchScreenUID { get; set; }

        public string ContactType { get; set; }
    }


    /// <summary>
    /// One entity-to-contact link. Its ids are nullable so any of them may be absent, and
    /// ysnPortalAccess defaults to false.
    /// </summary>
    public class vyuEntityToContact
    {
        public int? intEntityId { get; set; }
        public int? intEntityContactId { get; set; }
        public int? intEntityLocationId { get; set; }
        public bool ysnPortalAccess { get; set; }
        public int? intEntityRoleId { get; set; }
        public string strEntityName { get; set; }
        public string strEntityNo { get; set; }
    }

    public class CompanyLocationViewModel
    {
        public int intCompanyLocationId { get; set; }
        public string strLocationName { get; set; }
        /// <summary>
        /// Joins the id and name with an ampersand: id 12 and name "Main" give "12&amp;Main", and a
        /// null name gives "12&amp;". The setter discards whatever it receives, so assignments
        /// succeed but the getter always reflects the two fields above.
        /// </summary>
        public string IdName
        {
            get
            {
                return intCompanyLocationId.ToString() + "&" + strLocationName;
            }
            set
            {
            }
        }
    }

    /// <summary>
    /// One license record. Its expiration dates read as DateTime.MinValue until set, and lstModules
    /// stays null until assigned.
    /// </summary>
    public class LicenseInfoViewModel
    {
        public int intLicenseId { get; set; }
        public string strUniqueId { get; set; }
        public int intEntityCustomerId { get; set; }
        public string strCustomer { get; set; }
        public string strCompanyId { get; set; }
        public int intNumberOfUsers { get; set; }
        public int intNumberOfAdmin { get; set; }
        public int intMaxStores { get; set; }
        public int intMaxConsignmentStores { get; set; }
        public DateTime dtmSupportExpiration { get; set; }
        public string strDescription { get; set; }
        public DateTime dtmLicenseExpiration { get; set; }
        public int intNumberOfCompanies { get; set; }
        public List<string> lstModules { get; set; }
        public string strLicenseKey { get; set; }
    }

    /// <summary>
    /// One announcement with start and end dates. intSort is null when no position was given, so
    /// ordering by it must handle null.
    /// </summary>
    public class AnnouncementViewModel
    {
        public int intAnnouncementId { get; set; }
        public int intAnnouncementTypeId { get; set; }
        public DateTime dtmStartDate { get; set; }
        public DateTime dtmEndDate { get; set; }
        public string strAnnouncement { get; set; }
        public int? intSort { get; set; }
        public string strImageId { get; set; }
    }

}
