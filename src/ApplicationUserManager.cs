/*
 * Extends the Identity user manager for int-keyed ApplicationUser so that passwords are checked by
 * decrypting the stored value, and lockout, expiry, business-hours and disabled checks read the
 * user's Security.Policy. Create builds a manager over the ApplicationDbContext held in the OWIN
 * context and wires validators, lockout defaults, three two-factor providers and the email and SMS
 * services. When a user has no policy, the code falls back to the manager defaults or allows
 * access. A password change runs through ChangePasswordAsync: it verifies the current password,
 * calls CustomUpdatePassword to set the new values, adds a history row and persists everything
 * with one UpdateAsync.
 */
using braneTra.Web.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;

namespace braneTra.Web
{
    public class ApplicationUserManager : UserManager<ApplicationUser, int>
    {
        /// <summary>
        /// Created with each manager and disposed in Dispose; only CustomUpdatePassword uses it, to
        /// push a new password to the origin system.
        /// </summary>
        Helper _helper;
        public ApplicationUserManager(ApplicationUserStore store)
            : base(store)
        {
            _helper = new Helper();
        }

        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            // The store reads ApplicationDbContext from the OWIN context, so that context must be
            // registered there before Create runs.
            var manager = new ApplicationUserManager(new ApplicationUserStore(context.Get<ApplicationDbContext>()));
            // Configure validation logic for usernames
            manager.UserValidator = new ApplicationUserValidator(manager)
            {
                AllowOnlyAlphanumericUserNames = false,
                RequireUniqueEmail = true
            };

            // Configure validation logic for passwords
            manager.PasswordValidator = new PasswordValidator
            {
                RequiredLength = 4,
                RequireNonLetterOrDigit = false,
                RequireDigit = false,
                RequireLowercase = false,
                RequireUppercase = false,
            };

            // Configure user lockouts defaults
            manager.UserLockoutEnabledByDefault = true;
            // This default and the one below apply only to users without a Security.Policy;
            // AccessFailedAsync uses the policy values when one exists.
            manager.DefaultAccountLockoutTimeSpan = TimeSpan.FromMinutes(30);
            manager.MaxFailedAccessAttemptsBeforeLockout = 10;

            // Register two factor authentication providers. This application uses Phone Provider to send 
            // a code receive through sms and Email Providers and Google Authenticator
            manager.RegisterTwoFactorProvider("Phone Code", new ApplicationPhoneNumberTokenProvider { MessageFormat = "Your i21 verification code is {0}" });
            // The provider names are the keys GenerateTwoFactorTokenAsync looks up; the {0} in
            // each format receives the generated code.
            manager.RegisterTwoFactorProvider("Email Code", new ApplicationEmailTokenProvider { Subject = "Two-Step Verification", BodyFormat = "Your i21 verification code is {0}" });
            // This provider's GenerateAsync returns null, so a code generated for it is null.
            manager.RegisterTwoFactorProvider("Google Authenticator", new GoogleAuthenticatorTokenProvider());
            manager.EmailService = new EmailService(Common.Security.GetCompanyName());
            manager.SmsService = new SmsService();
            var dataProtectionProvider = options.DataProtectionProvider;
            // When no data protection provider is supplied, UserTokenProvider stays unset and base
            // methods that need it can't produce tokens.
            if (dataProtectionProvider != null)
            {
                manager.UserTokenProvider = new DataProtectorTokenProvider<ApplicationUser, int>(dataProtectionProvider.Create("ASP.NET Identity"));
            }
            return manager;
        }

        protected override async Task<bool> VerifyPasswordAsync(IUserPasswordStore<ApplicationUser, int> store, ApplicationUser user, string password)
        {
            // PasswordHash holds encrypted text, so it is decrypted and compared as a string after
            // trimming both sides; a stored value that decrypts to "abcd " matches an input of
            // "abcd".
            return await Task.FromResult(Common.Security.AesDecrypt(user.PasswordHash)?.Trim() == password?.Trim());
        }

        public override async Task<System.Security.Claims.ClaimsIdentity> CreateIdentityAsync(ApplicationUser user, string authenticationType)
        {
            var userIdentity = await ClaimsIdentityFactory.CreateAsync(this, user, authenticationType);
            userIdentity.AddClaim(new System.Security.Claims.Claim("i21.Company", Common.Security.GetCompanyName()));
            // Gives "True" only when Security exists and ysnAdmin is set; a user without Security
            // gets "False".
            userIdentity.AddClaim(new System.Security.Claims.Claim("i21.IsAdmin", user.Security != null && user.Security.ysnAdmin ? "True" : "False"));
            userIdentity.AddClaim(new System.Security.Claims.Claim("idp", "ASP.NET Identity", "http://www.w3.org/2001/XMLSchema#string"));
            return userIdentity;
        }

        public override async Task<string> GetEmailAsync(int userId)
        {
            var user = await FindByIdAsync(userId);
            if (user == null)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "UserId not found.", userId));
            }
            // A user without Info yields an empty string rather than null.
            return user.Info != null ? user.Info.strEmail : string.Empty;
        }

        public override async Task<string> GetPhoneNumberAsync(int userId)
        {
            var user = await FindByIdAsync(userId);
            if (user == null)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "UserId not found.", userId));
            }
            return user.Info != null ? user.Info.strMobileLookup : string.Empty;
        }

        public override async Task<bool> IsLockedOutAsync(int userId)
        {
            // Fetched before the user lookup, so a store without lockout support throws
            // NotSupportedException even for an unknown id.
            var store = GetUserLockoutStore();
            var user = await FindByIdAsync(userId);
            if (user == null)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "UserId not found.", userId));
            }

            //If the user was locked out manually by the Administrator, then allow it to remain locked indefinitely.
            if (!user.LockoutEndDateUtc.HasValue)
            {
                //Return if the lockout policy is effectively disabled
                if (user.Security == null || user.Security.Policy == null || user.Security.Policy.intLockUserAccountAfter == 0)
                    return false;
            }

            //If the user was locked out automatically, then use the timer as defined by the policy
            return await store.GetLockoutEndDateAsync(user) >= DateTimeOffset.UtcNow;
        }

        public override async Task<IdentityResult> AccessFailedAsync(int userId)
        {
            var store = GetUserLockoutStore();
            var user = await FindByIdAsync(userId);

            if (user == null)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "UserId not found.", userId));
            }

            // The count is incremented before it is compared, so with intLockUserAccountAfter 3
            // the third failure triggers the lockout.
            var count = await store.IncrementAccessFailedCountAsync(user);

            // A policy gives its duration in minutes, e.g. 15 gives now plus 15 minutes; without a
            // policy the manager defaults of 30 minutes and 10 attempts apply.
            var intervalFromPolicy = user.Security != null && user.Security.Policy != null ? TimeSpan.FromMinutes(user.Security.Policy.intLockUserAccountDuration) : DefaultAccountLockoutTimeSpan;
            var maxFailedAccess = user.Security != null && user.Security.Policy != null ? user.Security.Policy.intLockUserAccountAfter : MaxFailedAccessAttemptsBeforeLockout;

            // A policy count of 0 means the lockout is disabled.
            if (maxFailedAccess > 0 && count >= maxFailedAccess)
            {
                await store.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.Add(intervalFromPolicy));
                // Resetting after locking means the user has the full number of attempts again
                // once the lockout ends.
                await store.ResetAccessFailedCountAsync(user);
            }
            // Store calls only change the entity, so the count and end date are saved only by this
            // UpdateAsync.
            return await UpdateAsync(user);
        }

        public override async Task<string> GenerateTwoFactorTokenAsync(int userId, string twoFactorProvider)
        {
            var user = await FindByIdAsync(userId);
            if (user == null)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "UserId not found.", userId));
            }

            if (!TwoFactorProviders.ContainsKey(twoFactorProvider))
            {
                throw new NotSupportedException(String.Format(CultureInfo.CurrentCulture, "No IUserTwoFactorProvider for '{0}' is registered.", twoFactorProvider));
            }

            string code = await TwoFactorProviders[twoFactorProvider].GenerateAsync(twoFactorProvider, this, user);
            // The code is kept on the user and saved so it can be read back later; for Google
            // Authenticator it is stored as null.
            user.strTFACurrentCode = code;
            await UpdateAsync(user);
            
            return code;
        }

        
        public async Task<bool> IsPasswordExpired(ApplicationUser user)
        {
            // A null history means expiry is never enforced for this user.
            var history = user.PasswordHistory;
            
            if (history == null)
                return false;
            
            if (history.Count() == 0)
            {
                // Seeding a row with the current encrypted password and the current time means
                // later calls take the policy branch below.
                history.Add(new ApplicationUserPasswordHistory()
                {
                    intEntityId = user.Id,
                    strPassword = user.PasswordHash,
                    dtmDateChange = DateTime.UtcNow
                });

                await UpdateAsync(user);

                // With a freshly seeded history the result does not depend on the policy: it is
                // true only when the current password decrypts to this fixed literal.
                if (Common.Security.AesDecrypt(user.PasswordHash) == "Welcome1!")
                    return true;
            }
            else
            {
                // Get the current password policy
                var policy = user.Security != null && user.Security.Policy != null ? user.Security.Policy : null;

                // Check if the policy is disabled. The value 0 means the Policy is disabled.
                if (policy == null || policy.intPasswordExpires == 0)
                    return false;
                
                // Only the newest change counts, whatever order the rows are stored in.
                var lastChange = history
                    .OrderByDescending(h => h.dtmDateChange)
                    .FirstOrDefault();

                if (lastChange == null)
                    return false;

                // This is a work around. Value from GetDate() is not stripped out to 00:00:00.000
                // The stored history row keeps its time; only this copy is stripped.
                DateTime lastChangeDate = new DateTime(lastChange.dtmDateChange.Year,
                    lastChange.dtmDateChange.Month,
                    lastChange.dtmDateChange.Day);

                DateTime today = DateTime.UtcNow;                                                       // Example: 2017-04-12 16:14:44
                DateTime passwordExpires = lastChangeDate.AddDays(policy.intPasswordExpires);           // Example: 2017-04-12 00:00:00 + 30 ==> 2017-05-12 00:00:00
                // Because of the ceiling, any remaining fraction of a day still counts as a whole
                // day: with intPasswordExpires 30 and the last change 10 days ago the result is
                // 20, so false; once the current time reaches midnight of the expiry day the value
                // is 0 or below, so true.
                if (Math.Ceiling(passwordExpires.Subtract(today).TotalDays) <= 0)                       // 2017-05-12 - 2017-04-12
                    return true;
            }

            return false;
        }

        public async Task<bool> IsWithinBusinessHours(ApplicationUser user)
        {
            // Users without a policy are never restricted by time.
            if (user.Security == null || user.Security.Policy == null)
            {
                return true;
            }

            var policy = user.Security.Policy;
            // Only "Prevent" blocks below; any value other than "Allow" or "Prevent" also ends in
            // true.
            if (policy.strAfterHoursLogin == "Allow")
            {
                return true;
            }

            DateTime now = DateTime.Now;
            // Only the hour and minute of the converted times are used, and they are placed onto
            // today's date.
            DateTime busHourStart = policy.dtmBusHoursStartTime.ToLocalTime();
            DateTime busHourEnd = policy.dtmBusHoursEndTime.ToLocalTime();

            DateTime strtHr = DateTime.Today.AddHours(busHourStart.Hour).AddMinutes(busHourStart.Minute);
            DateTime endHr = DateTime.Today.AddHours(busHourEnd.Hour).AddMinutes(busHourEnd.Minute);

            // A window that spans midnight began yesterday while now is before today's end time.
            if (strtHr.CompareTo(endHr) > 0)
            {
                // For a window of 22:00 to 06:00: at 02:00 the start moves to yesterday's 22:00,
                // so 02:00 is inside; at 23:00 the end moves to tomorrow's 06:00, so 23:00 is
                // inside; at 12:00 the end moves as well, but 12:00 is before 22:00, so it is
                // outside.
                if (now.CompareTo(endHr) < 0)
                    strtHr = strtHr.AddDays(-1);
                else
                    endHr = endHr.AddDays(1);
            }

            // The start is inclusive and the end exclusive; equal start and end times leave no
            // time inside the window.
            if (now.CompareTo(strtHr) < 0 || now.CompareTo(endHr) >= 0)
            {
                if (policy.strAfterHoursLogin == "Prevent")
                {
                    return false;
                }
            }

            return true;
        }

        public async Task<bool> IsDisabled(ApplicationUser user)
        {
            // Users without Security are treated as enabled.
            if (user.Security == null)
                return false;

            return user.Security.ysnDisabled;
        }

        internal IUserLockoutStore<ApplicationUser, int> GetUserLockoutStore()
        {
            // Throws NotSupportedException when the configured store lacks lockout support,
            // instead of returning null.
            var cast = Store as IUserLockoutStore<ApplicationUser, int>;
            if (cast == null)
            {
                throw new NotSupportedException("Store does not implement IUserLockoutStore<TUser>.");
            }
            return cast;
        }

        private IUserPasswordStore<ApplicationUser, int> GetPasswordStore()
        {
            var cast = Store as IUserPasswordStore<ApplicationUser, int>;
            if (cast == null)
            {
                throw new NotSupportedException("Store does not implement IUserPasswordStore<TUser>.");
            }
            return cast;
        }

        public async Task<IdentityResult> CustomUpdatePassword(ApplicationUser user, string currentPassword, string newPassword)
        {
            // The validator is built for this user and gets both the current and the new password;
            // if it fails, the user is not changed.
            ApplicationPasswordValidator validator = new ApplicationPasswordValidator(user);
            var result = await validator.ValidateAsync(currentPassword, newPassword);
            if (!result.Succeeded)
                return result;

            // The new password is stored encrypted together with a fresh security stamp, but
            // nothing is saved here; the caller must call UpdateAsync, as ChangePasswordAsync
            // does.
            user.PasswordHash = Common.Security.AesEncrypt(newPassword);
            user.SecurityStamp = Guid.NewGuid().ToString();

            if (await _helper.IsOriginAvailable() == true && await _helper.IsWithOriginIntegration() == true)
            {
                // This runs before the caller saves, and it receives the new password as plain
                // text.
                _helper.UpdateOriginUserPassword(user.UserName, newPassword);
            }
            return IdentityResult.Success;
        }

        public async Task<ApplicationUser> FindByExternalUserNameAsync(string userName, string provider)
        {
            // Relies on Store being an ApplicationUserStore, which Create always supplies.
            return await (Store as ApplicationUserStore).FindByExternalUserNameAsync(userName, provider);
        }

        public override async Task<IdentityResult> ChangePasswordAsync(int userId, string currentPassword, string newPassword)
        {
            var passwordStore = GetPasswordStore();
            var user = await FindByIdAsync(userId);
            if (user == null)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "UserId not found.", userId));
            }

            // A wrong current password skips both the update and the history row and returns the
            // failure at the end.
            var verified = await VerifyPasswordAsync(passwordStore, user, currentPassword);
            if (verified)
            {
                var result = await CustomUpdatePassword(user, currentPassword, newPassword);
                if (!result.Succeeded)
                {
                    return result;
                }
                // The history row records the new encrypted value with the current UTC time, which
                // IsPasswordExpired later reads as the last change.
                user.PasswordHistory.Add(new ApplicationUserPasswordHistory()
                {
                    intEntityId = user.Id,
                    strPassword = user.PasswordHash,
                    dtmDateChange = DateTime.UtcNow
                });
                // Saves the new password, the security stamp and the history row together.
                return await UpdateAsync(user);
            }
            return IdentityResult.Failed("Incorrect password.");
        }

        protected override void Dispose(bool disposing)
        {
            // The helper is disposed before the base manager.
            if (_helper != null)
            {
                _helper.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
