/*
 * Entity classes behind ApplicationUser's navigations. They cover the user security row with its
 * policy, role, company location, per-location role permissions and last scale setups, and the
 * entity row with its employee, salesperson and type rows. They also cover the password-history,
 * sign-in and trusted-computer rows. Tables and keys are named here by [Table] and [Key] or in
 * ApplicationDbContext, and columns take the property names. Classes that own collections start
 * them empty, and all navigations are virtual so EF proxies can lazy-load them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.Web.Models
{
    // What ApplicationUser reaches through its navigations (mapped in ApplicationDbContext).

    /// <summary>tblSMUserSecurity: the entity as an i21 user.</summary>
    public class ApplicationUserSecurity
    {
        public ApplicationUserSecurity()
        {
            // Empty lists let a new security row be saved with no permissions or scale setups.
            RolePermissions = new List<ApplicationRolePermission>();
            LastScaleSetups = new List<ApplicationUserLastScaleSetup>();
        }

        public int intEntityId { get; set; }
        public string strUserName { get; set; }
        public string strFirstName { get; set; }
        public string strMiddleName { get; set; }
        public string strLastName { get; set; }
        public string strDashboardRole { get; set; }
        /// <summary>
        /// The nullable ids match the optional relationships: having no company location or no
        /// security policy is allowed, while intUserRoleID must name a role.
        /// </summary>
        public int? intCompanyLocationId { get; set; }
        public int intUserRoleID { get; set; }
        public int? intSecurityPolicyId { get; set; }
        public bool ysnAdmin { get; set; }
        public bool ysnDisabled { get; set; }
        public bool ysnSecurityPolicyUpdated { get; set; }
        public bool ysnUnrestricted { get; set; }
        public bool ysnStoreManager { get; set; }
        public bool ysnStoreDPRDetail { get; set; }
        public bool ysnEnableMonitoring { get; set; }
        public string strDateFormat { get; set; }
        public string strNumberFormat { get; set; }

        public virtual ApplicationSecurityPolicy Policy { get; set; }
        public virtual ApplicationRole UserRole { get; set; }
        public virtual ApplicationUserCompanyLocation CompanyLocation { get; set; }
        /// <summary>Role per company location; when present it overrides UserRole.</summary>
        public virtual ICollection<ApplicationRolePermission> RolePermissions { get; set; }
        public virtual ICollection<ApplicationUserLastScaleSetup> LastScaleSetups { get; set; }
    }

    /// <summary>tblSMSecurityPolicy. A 0 in a count or duration turns that rule off.</summary>
    [Table("tblSMSecurityPolicy")]
    public class ApplicationSecurityPolicy
    {
        [Key]
        public int intSecurityPolicyId { get; set; }
        public int intLockUserAccountAfter { get; set; }
        public int intLockUserAccountDuration { get; set; }
        public int intPasswordExpires { get; set; }
        public int intRememberMeExpiration { get; set; }
        public int intReqCaptchaAfter { get; set; }
        public int intLockIdleUserAfter { get; set; }
        /// <summary>How many earlier passwords a new one may not repeat.</summary>
        public int intEnforcePasswordHistory { get; set; }
        /// <summary>"Allow" or "Prevent".</summary>
        public string strAfterHoursLogin { get; set; }
        public DateTime dtmBusHoursStartTime { get; set; }
        public DateTime dtmBusHoursEndTime { get; set; }
        public bool ysnReqTwoFactorAuth { get; set; }
        public bool ysnAllowUserToChangePassword { get; set; }
    }

    [Table("tblSMUserSecurityCompanyLocationRolePermission")]
    public class ApplicationRolePermission
    {
        [Key]
        public int intUserSecurityCompanyLocationRolePermissionId { get; set; }
        /// <summary>
        /// Foreign key to tblSMUserSecurity, configured in ApplicationDbContext, so every
        /// permission row belongs to one security row.
        /// </summary>
        public int intEntityUserSecurityId { get; set; }
        /// <summary>
        /// A plain int with no navigation to the location row.
        /// </summary>
        public int intCompanyLocationId { get; set; }
        /// <summary>
        /// The foreign key behind Role.
        /// </summary>
        public int intUserRoleId { get; set; }
        public virtual ApplicationRole Role { get; set; }
    }

    [Table("tblSMCompanyLocation")]
    public class ApplicationUserCompanyLocation
    {
        [Key]
        public int intCompanyLocationId { get; set; }
        public string strLocationName { get; set; }
        public string strLocationNumber { get; set; }
    }

    [Table("tblSCLastScaleSetup")]
    public class ApplicationUserLastScaleSetup
    {
        [Key]
        public int intLastScaleSetupId { get; set; }
        public int intEntityUserSecurityId { get; set; }
        /// <summary>
        /// Nullable, so a last-scale-setup row may point to no scale setup.
        /// </summary>
        public int? intScaleSetupId { get; set; }
    }

    /// <summary>tblEMEntity seen from the user.</summary>
    public class ApplicationUserInfo
    {
        public ApplicationUserInfo()
        {
            // Starts empty, so an entity with no type rows has an empty collection rather than
            // null.
            Types = new List<ApplicationUserEntityType>();
        }

        /// <summary>
        /// Key of tblEMEntity, which the credential, employee and salesperson rows share as their
        /// own key.
        /// </summary>
        public int intEntityId { get; set; }
        public string strName { get; set; }
        public string strEmail { get; set; }
        public string strMobileLookup { get; set; }
        public virtual ApplicationUserEmployee Employee { get; set; }
        public virtual ApplicationUserSalesperson Salesperson { get; set; }
        public virtual ICollection<ApplicationUserEntityType> Types { get; set; }
    }

    [Table("tblPREmployee")]
    public class ApplicationUserEmployee
    {
        [Key]
        public int intEntityId { get; set; }
        public int intRank { get; set; }
    }

    [Table("tblARSalesperson")]
    public class ApplicationUserSalesperson
    {
        [Key]
        public int intEntityId { get; set; }
        public string strDriverNumber { get; set; }
    }

    [Table("tblEMEntityType")]
    public class ApplicationUserEntityType
    {
        [Key]
        public int intEntityTypeId { get; set; }
        /// <summary>
        /// Links the type row to its entity; an entity may have several type rows.
        /// </summary>
        public int intEntityId { get; set; }
        public string strType { get; set; }
    }

    [Table("tblSMUserSecurityPasswordHistory")]
    public class ApplicationUserPasswordHistory
    {
        [Key]
        public int intUserSecurityPasswordHistoryId { get; set; }
        public int intEntityId { get; set; }
        public string strPassword { get; set; }
        /// <summary>
        /// Each password change is its own row keyed by its own id, and dtmDateChange is the only
        /// field that orders the rows in time.
        /// </summary>
        public DateTime dtmDateChange { get; set; }
    }

    /// <summary>One sign-in attempt and its result ("Successful", "Locked Out", ...).</summary>
    [Table("tblSMUserLogin")]
    public class ApplicationUserLoginInfo
    {
        [Key]
        public int intUserLoginId { get; set; }
        public int intEntityId { get; set; }
        public string strResult { get; set; }
        public DateTime dtmDate { get; set; }
    }

    /// <summary>A browser remembered for two-factor sign-in; strToken is kept in the TfaToken cookie.</summary>
    [Table("tblSMTrustedComputer")]
    public class ApplicationUserTrustedComputer
    {
        [Key]
        public int intTrustedComputerId { get; set; }
        public int intEntityId { get; set; }
        public string strBrowser { get; set; }
        public string strOS { get; set; }
        public string strDevice { get; set; }
        public string strToken { get; set; }
        /// <summary>
        /// Non-nullable DateTime, so every trusted-computer row carries both an expiration and a
        /// last-login time.
        /// </summary>
        public DateTime dtmTokenExpiration { get; set; }
        public DateTime dtmLastLogin { get; set; }
        /// <summary>
        /// Mapped as an ordinary column; nothing here marks it as a concurrency token.
        /// </summary>
        public int intConcurrencyId { get; set; }
    }
}
