/*
 * Maps the ASP.NET Identity user and role types onto existing company tables with Entity Framework
 * code-first configuration. ApplicationUser uses int keys and adds two-factor, directory and API
 * fields, plus navigations to security, entity, password-history, sign-in and trusted-computer
 * rows. ApplicationDbContext is built per company from a named connection string and turns
 * database initialization off. OnModelCreating renames columns to the tables' names, drops
 * Identity's login, role and claim mapping, and wires the related tables by entity id. Lazy
 * loading with proxies lets the virtual navigations load on first access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace braneTra.Web.Models
{
    /// <summary>
    /// The signed-in user: an entity's credential row (tblEMEntityCredential). Id is the
    /// entity id and PasswordHash the AES-encrypted password; Email, phone, Roles, Claims and
    /// Logins are not stored.
    /// </summary>
    public class ApplicationUser : IdentityUser<int, ApplicationUserLogin, ApplicationUserRole, ApplicationUserClaim>
    {
        public ApplicationUser()
        {
            // The three collections start empty so code can add to them on a new user without null
            // checks.
            PasswordHistory = new List<ApplicationUserPasswordHistory>();
            LoginInfo = new List<ApplicationUserLoginInfo>();
            TrustedComputer = new List<ApplicationUserTrustedComputer>();
        }

        public string strTFASecretKey { get; set; }
        public string strTFACodeNotifMedium { get; set; }
        public string strTFACurrentCode { get; set; }
        public string strAzureADUserName { get; set; }
        public string strADUserName { get; set; }
        public string strApiKey { get; set; }
        public string strApiSecret { get; set; }
        public int intConcurrencyId { get; set; }
        public int intGridLayoutConcurrencyId { get; set; }
        public int intCompanyGridLayoutConcurrencyId { get; set; }

        /// <summary>The user security row; null for contacts.</summary>
        public virtual ApplicationUserSecurity Security { get; set; }
        /// <summary>The entity row (name, e-mail, mobile).</summary>
        public virtual ApplicationUserInfo Info { get; set; }
        public virtual ICollection<ApplicationUserPasswordHistory> PasswordHistory { get; set; }
        public virtual ICollection<ApplicationUserLoginInfo> LoginInfo { get; set; }
        public virtual ICollection<ApplicationUserTrustedComputer> TrustedComputer { get; set; }

        /// <summary>
        /// Builds the claims identity for this user through the manager's CreateIdentityAsync,
        /// tagged with the application cookie authentication type.
        /// </summary>
        public async Task<ClaimsIdentity> GenerateUserIdentityAsync(ApplicationUserManager manager)
        {
            return await manager.CreateIdentityAsync(this, DefaultAuthenticationTypes.ApplicationCookie);
        }
    }

    /// <summary>A user role (tblSMUserRole): Id = intUserRoleID, Name = strName.</summary>
    public class ApplicationRole : IdentityRole<int, ApplicationUserRole>
    {
        /// <summary>
        /// Mapped by convention to a column of the same name on tblSMUserRole.
        /// </summary>
        public bool ysnAdmin { get; set; }
    }

    // Required by the Identity generics; not stored.
    public class ApplicationUserLogin : IdentityUserLogin<int> { }
    public class ApplicationUserRole : IdentityUserRole<int> { }
    public class ApplicationUserClaim : IdentityUserClaim<int> { }

    public class ApplicationDbContext : IdentityDbContext<ApplicationUser, ApplicationRole, int, ApplicationUserLogin, ApplicationUserRole, ApplicationUserClaim>
    {
        static ApplicationDbContext()
        {
            // A null initializer stops EF from creating or migrating the company databases, so the
            // tables must already exist under the mapped names.
            Database.SetInitializer<ApplicationDbContext>(null);
        }

        /// <param name="companyKey">Name of the company's connection string.</param>
        public ApplicationDbContext(string companyKey)
            : base("name=" + companyKey)
        {
            // Lazy loading needs proxy creation as well. With either turned off, Security, Info
            // and the collections are not loaded on access unless the query includes them.
            Configuration.LazyLoadingEnabled = true;
            Configuration.ProxyCreationEnabled = true;
        }

        public static ApplicationDbContext Create()
        {
            // Names the connection string after the company that Security.GetCompanyName returns.
            return new ApplicationDbContext(global::braneTra.Common.Security.GetCompanyName());
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // Ignoring Identity's login, role and claim types keeps EF from mapping them or
            // looking for their tables. The user's Roles, Claims and Logins are ignored below for
            // the same reason.
            modelBuilder.Ignore<ApplicationUserLogin>();
            modelBuilder.Ignore<ApplicationUserRole>();
            modelBuilder.Ignore<ApplicationUserClaim>();

            var user = modelBuilder.Entity<ApplicationUser>().ToTable("tblEMEntityCredential");
            user.HasKey(u => u.Id);
            // DatabaseGeneratedOption.None means the database does not assign the id, so a new
            // credential row must be given its Id before saving.
            user.Property(u => u.Id).HasColumnName("intEntityId").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            user.Property(u => u.UserName).HasColumnName("strUserName");
            user.Property(u => u.PasswordHash).HasColumnName("strPassword");
            user.Property(u => u.SecurityStamp).HasColumnName("strSecurityStamp");
            user.Property(u => u.TwoFactorEnabled).HasColumnName("ysnTFAEnabled");
            user.Property(u => u.AccessFailedCount).HasColumnName("intAccessFailedCount");
            user.Property(u => u.LockoutEndDateUtc).HasColumnName("dtmLockoutEndDateUtc");
            user.Property(u => u.LockoutEnabled).HasColumnName("ysnLockoutEnabled");
            user.Ignore(u => u.Email);
            user.Ignore(u => u.EmailConfirmed);
            user.Ignore(u => u.PhoneNumber);
            user.Ignore(u => u.PhoneNumberConfirmed);
            user.Ignore(u => u.Roles);
            user.Ignore(u => u.Claims);
            user.Ignore(u => u.Logins);
            // Required-to-optional one-to-one: the credential row's key is also its foreign key to
            // tblEMEntity, so every credential needs an entity row with the same id.
            user.HasRequired(u => u.Info).WithOptional();
            // Optional-to-required: the tblSMUserSecurity row is the dependent, keyed by an
            // intEntityId equal to the credential's id, and a credential may have none.
            user.HasOptional(u => u.Security).WithRequired();
            // Each of the three child tables points back by intEntityId, and WithRequired makes
            // that foreign key non-nullable.
            user.HasMany(u => u.PasswordHistory).WithRequired().HasForeignKey(h => h.intEntityId);
            user.HasMany(u => u.LoginInfo).WithRequired().HasForeignKey(l => l.intEntityId);
            user.HasMany(u => u.TrustedComputer).WithRequired().HasForeignKey(t => t.intEntityId);

            var role = modelBuilder.Entity<ApplicationRole>().ToTable("tblSMUserRole");
            role.HasKey(r => r.Id);
            role.Property(r => r.Id).HasColumnName("intUserRoleID");
            role.Property(r => r.Name).HasColumnName("strName");
            // Users is ignored because ApplicationUserRole is not mapped.
            role.Ignore(r => r.Users);

            var security = modelBuilder.Entity<ApplicationUserSecurity>().ToTable("tblSMUserSecurity");
            security.HasKey(s => s.intEntityId);
            // Policy and company location are optional (nullable foreign keys), while the user
            // role is required.
            security.HasOptional(s => s.Policy).WithMany().HasForeignKey(s => s.intSecurityPolicyId);
            security.HasRequired(s => s.UserRole).WithMany().HasForeignKey(s => s.intUserRoleID);
            security.HasOptional(s => s.CompanyLocation).WithMany().HasForeignKey(s => s.intCompanyLocationId);
            // WithMany() with no inverse leaves permissions and scale setups without a navigation
            // back to the security row.
            security.HasMany(s => s.RolePermissions).WithRequired().HasForeignKey(p => p.intEntityUserSecurityId);
            security.HasMany(s => s.LastScaleSetups).WithRequired().HasForeignKey(x => x.intEntityUserSecurityId);

            // Each per-location permission must name an existing role through intUserRoleId.
            modelBuilder.Entity<ApplicationRolePermission>().HasRequired(p => p.Role).WithMany().HasForeignKey(p => p.intUserRoleId);

            var info = modelBuilder.Entity<ApplicationUserInfo>().ToTable("tblEMEntity");
            info.HasKey(i => i.intEntityId);
            // Employee and Salesperson share tblEMEntity's key, so an entity is an employee or a
            // salesperson exactly when a row with its id exists in that table.
            info.HasOptional(i => i.Employee).WithRequired();
            info.HasOptional(i => i.Salesperson).WithRequired();
            info.HasMany(i => i.Types).WithRequired().HasForeignKey(t => t.intEntityId);
        }
    }
}
