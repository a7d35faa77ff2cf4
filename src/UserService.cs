/*
 * Links IdentityServer sign-in to the ASP.NET Identity user manager, for external logins only.
 * Pre-authentication forces the AzureAD provider and clears any partial login. External
 * authentication then reads a user name from the provider's claims, finds the linked local
 * account, checks business hours and builds the result. Profile requests and authentication
 * results both get their claims from GetClaimsFromAccount. The Helper records refused logins and
 * is released in Dispose.
 */
using IdentityServer3.AspNetIdentity;
using IdentityServer3.Core;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using braneTra.Common;
using braneTra.Web.Models;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace braneTra.Web
{
    public class UserService : AspNetIdentityUserService<ApplicationUser, int>, IDisposable
    {
        /// <summary>
        /// Wraps the current request's OWIN environment so its cookies can be removed.
        /// </summary>
        private readonly OwinContext owinContext;
        private Helper _helper;

        public UserService(ApplicationUserManager userManager, OwinEnvironmentService owinEnv)
        : base(userManager)
        {
            owinContext = new OwinContext(owinEnv.Environment);
            _helper = new Helper();
        }

        public override async Task PreAuthenticateAsync(PreAuthenticationContext ctx)
        {
            // Setting IdP sends every sign-in straight to the AzureAD external provider instead of
            // a local login page.
            ctx.SignInMessage.IdP = "AzureAD";
            // Drops any partial login left from an earlier attempt so each sign-in starts anew.
            owinContext.Environment.RemovePartialLoginCookie();
        }

        public override async Task AuthenticateExternalAsync(ExternalAuthenticationContext ctx)
        {
            var externalUser = ctx.ExternalIdentity;
            var signInMessage = ctx.SignInMessage;

            if (externalUser == null)
            {
                throw new ArgumentNullException(nameof(externalUser));
            }

            string externalUserName = string.Empty;
            // AzureAD gives the name in the preferred_username claim and Windows in the name
            // claim. Any other provider leaves the name empty and is refused below.
            if (externalUser.Provider == "AzureAD")
            {
                var upnClaim = externalUser.Claims.FirstOrDefault(claim => claim.Type == Constants.ClaimTypes.PreferredUserName);
                externalUserName = upnClaim?.Value;
            }
            else if (externalUser.Provider == "Windows")
            {
                var upnClaim = externalUser.Claims.FirstOrDefault(claim => claim.Type == Constants.ClaimTypes.Name);
                externalUserName = upnClaim?.Value;
            }
            
            if (string.IsNullOrEmpty(externalUserName))
            {
                ctx.AuthenticateResult = new AuthenticateResult("Unable to authenticate. External user is unknown.");
                return;
            }
            
            // Both the name and the provider go to the lookup. A null result means no linked
            // account, which always ends in the refusal from ProcessNewExternalAccountAsync.
            var user = await (userManager as ApplicationUserManager).FindByExternalUserNameAsync(externalUserName, externalUser.Provider);
            if (user == null)
            {
                ctx.AuthenticateResult = await ProcessNewExternalAccountAsync(externalUser.Provider, externalUser.ProviderId, externalUser.Claims);
            }
            else
            {
                bool result = await (userManager as ApplicationUserManager).IsWithinBusinessHours(user);

                // Outside business hours, the attempt is recorded through the helper and the user
                // is saved before refusing, so the refused login is stored.
                if (!result)
                {
                    await _helper.RegisterLogin(user, "Not allowed at this time");
                    await userManager.UpdateAsync(user);
                    ctx.AuthenticateResult = new AuthenticateResult("You are not allowed to login at this point of time.");
                    return;
                }

                ctx.AuthenticateResult = await ProcessExistingExternalAccountAsync(user.Id, externalUser.Provider, externalUser.ProviderId, externalUser.Claims);
            }
        }

        /// <summary>
        /// Never creates accounts: an unlinked external identity always gets an error asking for
        /// the account to be linked.
        /// </summary>
        protected override Task<AuthenticateResult> ProcessNewExternalAccountAsync(string provider, string providerId, IEnumerable<Claim> claims)
        {
            return Task.FromResult(new AuthenticateResult("Unable to authenticate. Please contact the administrator to link your i21 account to your external identity provider."));
        }

        protected override async Task<AuthenticateResult> ProcessExistingExternalAccountAsync(int userID, string provider, string providerId, IEnumerable<Claim> claims)
        {
            var user = await userManager.FindByIdAsync(userID);
            var authResultClaims = await GetClaimsForAuthenticateResult(user);

            var displayName = await GetDisplayNameForAccountAsync(userID);

            // The subject is the local user Id as a string, with "external" as the authentication
            // method. This lets GetProfileDataAsync map it back through ConvertSubjectToKey.
            return new AuthenticateResult(userID.ToString(), displayName, authResultClaims, provider, "external");
        }

        public override async Task GetProfileDataAsync(ProfileDataRequestContext ctx)
        {
            var sub = ctx.Subject;
            var requestedClaimTypes = ctx.RequestedClaimTypes;

            // Issues every claim built for the account whatever RequestedClaimTypes holds. A
            // missing subject or an unknown id throws rather than returning no claims.
            if (sub == null) throw new ArgumentNullException("subject");

            var id = ConvertSubjectToKey(sub.GetSubjectId());
            var acct = await userManager.FindByIdAsync(id);
            if (acct == null)
            {
                throw new ArgumentException("Invalid subject identifier");
            }
            ctx.IssuedClaims = await GetClaimsFromAccount(acct);
        }

        protected override async Task<IEnumerable<Claim>> GetClaimsFromAccount(ApplicationUser user)
        {
            // Subject and name appear in both IdentityServer and .NET claim types, plus a company
            // claim from Security.GetCompanyName.
            var claims = new List<Claim>
            {
                new Claim(Constants.ClaimTypes.Subject, user.Id.ToString()),
                new Claim(Constants.ClaimTypes.PreferredUserName, user.UserName),

                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.UserName),

                new Claim("i21.Company", Security.GetCompanyName())
            };

            if (userManager.SupportsUserEmail)
            {
                var email = await userManager.GetEmailAsync(user.Id);
                // Email and phone are added only when a non-blank value is stored, each followed
                // by a verified flag of "true" or "false".
                if (!string.IsNullOrWhiteSpace(email))
                {
                    claims.Add(new Claim(Constants.ClaimTypes.Email, email));
                    var verified = await userManager.IsEmailConfirmedAsync(user.Id);
                    claims.Add(new Claim(Constants.ClaimTypes.EmailVerified, verified ? "true" : "false"));
                }
            }

            if (userManager.SupportsUserPhoneNumber)
            {
                var phone = await userManager.GetPhoneNumberAsync(user.Id);
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    claims.Add(new Claim(Constants.ClaimTypes.PhoneNumber, phone));
                    var verified = await userManager.IsPhoneNumberConfirmedAsync(user.Id);
                    claims.Add(new Claim(Constants.ClaimTypes.PhoneNumberVerified, verified ? "true" : "false"));
                }
            }

            if (userManager.SupportsUserClaim)
            {
                // Stored user claims are appended as they are, so their types may repeat ones
                // already in the list.
                claims.AddRange(await userManager.GetClaimsAsync(user.Id));
            }

            // role claims
            var roles = await userManager.GetRolesAsync(user.Id);
            if (userManager.SupportsUserRole)
            {
                // Each role becomes its own role claim; roles Admin and Sales give two claims.
                var roleClaims = (await userManager.GetRolesAsync(user.Id)).Select(role => new Claim(Constants.ClaimTypes.Role, role));
                claims.AddRange(roleClaims);
            }

            return claims;
        }

        public void Dispose()
        {
            // Disposes only the helper; the user manager given to the base class is left alone
            // here.
            if (_helper != null)
                _helper.Dispose();
        }
    }
}
