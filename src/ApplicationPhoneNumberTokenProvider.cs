/*
 * Issues and checks phone two-factor codes as time-based one-time passwords built from the user's
 * strTFASecretKey, not from the security stamp the base provider uses. Generation and validation
 * share that secret, so a code made here is checked against the same key by the authenticator
 * library.
 */
using braneTra.Common;
using braneTra.Web.Models;
using System;
using System.Threading.Tasks;
using Google.Authenticator;
using Microsoft.AspNet.Identity;

namespace braneTra.Web
{
    public class ApplicationPhoneNumberTokenProvider : PhoneNumberTokenProvider<ApplicationUser, int>
    {
        public override Task<string> GenerateAsync(string purpose, UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            // Counts whole 30-second steps since the Unix epoch; for example, 95 seconds past it
            // gives step 3, so all codes made within one window are equal.
            long epoch = (long)(DateTime.UtcNow - UNIX_EPOCH).TotalSeconds / 30;
            return Task.FromResult(HashedOneTimePassword.GeneratePassword(user.strTFASecretKey, epoch, 6));
        }

        public override Task<bool> ValidateAsync(string purpose, string token, UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
            return Task.FromResult(tfa.ValidateTwoFactorPIN(user.strTFASecretKey, token));
        }

        public override Task<bool> IsValidProviderForUserAsync(UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            // A blank medium counts as SMS, so users with no stored choice still get this
            // provider.
            return Task.FromResult(user.strTFACodeNotifMedium == "SMS" || String.IsNullOrEmpty(user.strTFACodeNotifMedium));
        }

        private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
