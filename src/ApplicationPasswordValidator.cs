/*
 * Checks a proposed password for one user and returns an IdentityResult without any real
 * asynchronous work. The checks run in a fixed order and stop at the first failure, so at most one
 * error is reported: blank first, then equal to the current password, then reuse within the
 * policy's history window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using braneTra.Web.Models;
using Microsoft.AspNet.Identity;

namespace braneTra.Web
{
    /// <summary>
    /// Checks a new password against the user's security policy: it may not be empty, may not equal
    /// the current one, and may not repeat one of the last intEnforcePasswordHistory passwords.
    /// </summary>
    public class ApplicationPasswordValidator
    {
        private readonly ApplicationUser _user;

        public ApplicationPasswordValidator(ApplicationUser user)
        {
            _user = user;
        }

        public Task<IdentityResult> ValidateAsync(string currentPassword, string newPassword)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(newPassword))
            {
                errors.Add("The new password cannot be empty.");
            }
            else if (newPassword == currentPassword)
            {
                errors.Add("The new password must be different from the current password.");
            }
            else
            {
                var policy = _user.Security != null ? _user.Security.Policy : null;
                // With no Security object or no Policy, history is 0, and the reuse check is
                // skipped.
                var history = policy != null ? policy.intEnforcePasswordHistory : 0;
                // For example, with history 3 only the three most recent entries by change date
                // are compared. An entry whose decryption gives null is compared as it is stored.
                if (history > 0 && _user.PasswordHistory.OrderByDescending(h => h.dtmDateChange).Take(history).Any(h => (Common.Security.AesDecrypt(h.strPassword) ?? h.strPassword) == newPassword))
                {
                    errors.Add(string.Format("The new password cannot be one of your last {0} passwords.", history));
                }
            }

            return Task.FromResult(errors.Count > 0 ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success);
        }
    }
}
