/*
 * Signs users in for the web application, choosing between local password checks and Windows
 * domain validation, then applying account rules before issuing the authentication cookie.
 * PasswordSignInAsync finds the user, validates credentials, runs the disabled, expiry,
 * business-hour and origin-database checks, and hands successful users to SignInOrTwoFactor. That
 * method either issues a partial two-factor cookie, which TwoFactorSignInAsync later reads to
 * finish the sign-in, or calls SignInAsync to issue the full cookie. Most outcomes are recorded
 * through the shared Helper instance with a reason text.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using braneTra.Web.Models;
using System.DirectoryServices.AccountManagement;
using System;
using System.Threading.Tasks;
using System.Security.Claims;
using braneTra.Common;

namespace braneTra.Web
{
    /// <summary>
    /// Extends the OWIN Identity sign-in manager for integer user keys, returning
    /// ApplicationSignInStatus values that cover more outcomes than the base status.
    /// </summary>
    public class ApplicationSignInManager : SignInManager<ApplicationUser, int>
    {
        /// <summary>
        /// Typed as ApplicationUserManager so custom calls such as IsDisabled and
        /// FindByExternalUserNameAsync need no cast; the same instance is passed to the base class.
        /// </summary>
        public ApplicationUserManager UserManager;

        /// <summary>
        /// Created per manager and disposed in Dispose; used for configuration lookups and for
        /// logging sign-in outcomes.
        /// </summary>
        private Helper _helper;

        public ApplicationSignInManager(ApplicationUserManager userManager, IAuthenticationManager authenticationManager)        
            : base(userManager, authenticationManager)
        {
            UserManager = userManager;
            _helper = new Helper();
        }

        public override Task<ClaimsIdentity> CreateUserIdentityAsync(ApplicationUser user)
        {            
            // The cookie built in SignInAsync carries whatever claims GenerateUserIdentityAsync
            // adds.
            return user.GenerateUserIdentityAsync(UserManager);
        }
        public static ApplicationSignInManager Create(IdentityFactoryOptions<ApplicationSignInManager> options,IOwinContext context)
        {
            // The user manager is taken from the same OWIN context, so it must be registered there
            // before this factory runs.
            return new ApplicationSignInManager(context.GetUserManager<ApplicationUserManager>(), context.Authentication);
        }

        public async Task<ApplicationSignInStatus> PasswordSignInAsync(string userName, string password, bool isPersistent, bool shouldLockout)
        {

            // With no user manager nothing can be looked up, so the attempt fails without a log
            // entry.
            if (this.UserManager == null)
                return ApplicationSignInStatus.Failure;

            bool isADEnabled = _helper.IsADEnabled();
            // The conditional binds before ??, so with on-premises AD the user is found only by
            // Windows external name; otherwise the name is tried as typed and then uppercased,
            // e.g. "abc" then "ABC".
            var user = isADEnabled && !Startup.isAzureADEnabled ? await UserManager.FindByExternalUserNameAsync(userName, "Windows") : await UserManager.FindByNameAsync(userName) ?? await UserManager.FindByNameAsync(userName.ToUpper());

            if (user == null)
                return ApplicationSignInStatus.Failure;

            // Locked accounts are rejected before any password is checked, so attempts during
            // lockout add nothing to the failed count.
            if (await UserManager.IsLockedOutAsync(user.Id))
            {
                await _helper.RegisterLogin(user, "Locked Out");
                return ApplicationSignInStatus.LockedOut;
            }
            bool result;
            if (isADEnabled && !Startup.isAzureADEnabled)
            {
                bool isContact = _helper.IsContact(user.Id);
                // Contacts with no Security record keep a local password even when AD is on;
                // everyone else is validated against the domain from GetADDomain.
                if ((user.Security == null) & isContact)
                {
                   result = await this.UserManager.CheckPasswordAsync(user, password);
                }
                else
                {
                     string domain = _helper.GetADDomain();
                    using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
                    {
                        // validate the credentials
                         result = context.ValidateCredentials(userName, password);
                    }
                }                
             }
            else
            {
                result = await this.UserManager.CheckPasswordAsync(user, password);
            }

            if (result)
            {

                // These checks run only after valid credentials, in this order, and each returns
                // its own status without resetting the failed-access count.
                if (await UserManager.IsDisabled(user))
                {
                    await _helper.RegisterLogin(user, "Disabled User");
                    return ApplicationSignInStatus.DisabledUser;
                }

                if (await UserManager.IsPasswordExpired(user))
                {
                    await _helper.RegisterLogin(user, "Expired Password");
                    return ApplicationSignInStatus.ExpiredPassword;
                }

                if (!(await UserManager.IsWithinBusinessHours(user)))
                {
                    await _helper.RegisterLogin(user, "Not allowed at this time");
                    return ApplicationSignInStatus.NotAllowedAtThisTime;
                }

                bool isWithOriginIntegration = await _helper.IsWithOriginIntegration();

                if (isWithOriginIntegration && !(await _helper.IsOriginAvailable()))
                {
                    await _helper.RegisterLogin(user, "Unable to locate origin database");
                    return ApplicationSignInStatus.UnableToLocateOriginDatabase;
                }
                // Only users with a Security record must exist in the origin system; the lookup
                // passes the user name and the AesDecrypt result of the stored PasswordHash.
                if (isWithOriginIntegration && !(await _helper.OriginUserExist(user.UserName, braneTra.Common.Security.AesDecrypt(user.PasswordHash))) && user.Security != null)
                {
                    await _helper.RegisterLogin(user, "Origin user not found");
                    return ApplicationSignInStatus.OriginUserNotFound;
                }

                // Reached only when every check passed; clearing the count stops earlier failures
                // from carrying toward lockout.
                await UserManager.ResetAccessFailedCountAsync(user.Id);
                return await this.SignInOrTwoFactor(user, isPersistent);
            }

            if (shouldLockout)
            {
                // If lockout is requested, increment access failed count which might lock out the user
                await UserManager.AccessFailedAsync(user.Id);
                // Checked again after recording the failure so the attempt that reaches the
                // threshold reports LockedOut rather than Failure.
                if (await UserManager.IsLockedOutAsync(user.Id))
                {
                    await _helper.RegisterLogin(user, "Locked Out");
                    return ApplicationSignInStatus.LockedOut;
                }
            }

            // Also reached when shouldLockout is false, in which case the failure is logged but
            // not counted.
            await _helper.RegisterLogin(user, "Incorrect Password");
            return ApplicationSignInStatus.Failure;

        }

        private async Task<ApplicationSignInStatus> SignInOrTwoFactor(ApplicationUser user, bool isPersistent)
        {

            string userId = Convert.ToString(user.Id);
            // A non-null result means this computer is trusted and skips the code step.
            ApplicationUserTrustedComputer trustedComputer = _helper.GetTrustedComputer(user);
            // Two-factor applies only when it is enabled for the user and at least one provider is
            // valid; otherwise the user signs in directly.
            if (await UserManager.GetTwoFactorEnabledAsync(user.Id) && (await UserManager.GetValidTwoFactorProvidersAsync(user.Id)).Count > 0)
            {
                if (trustedComputer == null)
                {
                    // The partial identity holds only the user id under the two-factor cookie
                    // type; GetVerifiedUserIdAsync in TwoFactorSignInAsync reads it back.
                    var identity = new ClaimsIdentity("TwoFactorCookie");
                    identity.AddClaim(new Claim(ClaimTypes.NameIdentifier,userId));
                    AuthenticationManager.SignIn(identity);

                    return ApplicationSignInStatus.RequiresVerification;
                }
                else
                {
                    // Stamps today's UTC date, at midnight, on the trusted computer record before
                    // continuing to the full sign-in.
                    trustedComputer.dtmLastLogin = DateTime.UtcNow.Date;
                }
            }

            await _helper.RegisterLogin(user, "Successful");
            await SignInAsync(user, isPersistent, false);
            return ApplicationSignInStatus.Success;
        }
        
        public async Task<ApplicationSignInStatus> TwoFactorSignInAsync(string provider, string code, bool isPersistent, bool rememberBrowser)
        {
            // Depends on the partial cookie issued by SignInOrTwoFactor to know which user is
            // verifying.
            var userId = await GetVerifiedUserIdAsync();
            var user = await UserManager.FindByIdAsync(userId);

            if (user == null)
            {
                await _helper.RegisterLogin(user, "Incorrect Password");
                return ApplicationSignInStatus.Failure;
            }

            if (await UserManager.IsLockedOutAsync(user.Id))
            {
                await _helper.RegisterLogin(user, "Locked Out");
                return ApplicationSignInStatus.LockedOut;
            }

            // rememberBrowser is passed through so SignInAsync can add the remember-browser
            // cookie.
            if (await UserManager.VerifyTwoFactorTokenAsync(user.Id, provider, code))
            {
                await _helper.RegisterLogin(user, "Successful");
                // When token is verified correctly, clear the access failed count used for lockout
                await UserManager.ResetAccessFailedCountAsync(user.Id);
                await SignInAsync(user, isPersistent, rememberBrowser);
                return ApplicationSignInStatus.Success;
            }
            // If the token is incorrect, record the failure which also may cause the user to be locked out
            await _helper.RegisterLogin(user, "Invalid TFA Code");
            await UserManager.AccessFailedAsync(user.Id);
            return ApplicationSignInStatus.Failure;
        }

        public async Task SignInAsync(ApplicationUser user, bool isPersistent, bool rememberBrowser)
        {
            var userIdentity = await CreateUserIdentityAsync(user);
            // Clear any partial cookies from external or two factor partial sign ins
            AuthenticationManager.SignOut(DefaultAuthenticationTypes.ExternalCookie, DefaultAuthenticationTypes.TwoFactorCookie);
            // IsPersistent decides whether the cookie outlives the browser session.
            var postAuthProps = new AuthenticationProperties { IsPersistent = isPersistent };

            if (isPersistent)
            {
                int daysBeforeExpire;
                // Falls back to 1 day when there is no Security or Policy or the setting is 0; a
                // setting of 14 makes the cookie expire 14 days from now.
                daysBeforeExpire = user.Security != null && user.Security.Policy != null && user.Security.Policy.intRememberMeExpiration != 0 ? user.Security.Policy.intRememberMeExpiration : 1;
                postAuthProps.ExpiresUtc = DateTime.UtcNow.AddDays(daysBeforeExpire);
            }
            if (rememberBrowser)
            {
                // Signing in both identities together issues the main cookie and a
                // remember-browser cookie keyed by the user id string.
                var rememberBrowserIdentity = AuthenticationManager.CreateTwoFactorRememberBrowserIdentity(ConvertIdToString(user.Id));
                AuthenticationManager.SignIn(postAuthProps, userIdentity, rememberBrowserIdentity);
            }
            else
            {
                AuthenticationManager.SignIn(postAuthProps, userIdentity);
            }
        }

        /// <summary>
        /// Disposes the user manager and helper this instance holds before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(UserManager != null)
                {
                    UserManager.Dispose();
                }
                if(_helper!=null)  _helper.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
