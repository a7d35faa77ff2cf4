/*
 * Two-factor provider for authenticator apps: no code is generated or sent, and a submitted PIN is
 * checked against the user's stored secret key with the Google.Authenticator library.
 */
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using braneTra.Web.Models;
using Google.Authenticator;

namespace braneTra.Web
{
    public class GoogleAuthenticatorTokenProvider : IUserTokenProvider<ApplicationUser, int>
    {
        public Task<string> GenerateAsync(string purpose, UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            // Not implemented. Google authenticator app generates the code itself.
            return Task.FromResult<string>(null);
        }

        public Task<bool> ValidateAsync(string purpose, string token, UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            var authenticator = new TwoFactorAuthenticator();
            // The PIN is checked against strTFASecretKey, which must already be set for the user.
            bool isValid = authenticator.ValidateTwoFactorPIN(user.strTFASecretKey, token);
            return Task.FromResult<bool>(isValid);
        }

        public Task NotifyAsync(string token, UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            // No message is sent, because the app shows the code itself.
            return Task.FromResult<bool>(true);
        }

        public Task<bool> IsValidProviderForUserAsync(UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            return Task.FromResult<bool>(true);
        }
    }
}
