/*
 * Replaces the Identity user validation with a user-name-only check: the name must be non-blank,
 * must match a character pattern when AllowOnlyAlphanumericUserNames is set, and must not belong
 * to another user.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using braneTra.Web.Models;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace braneTra.Web
{
    public class ApplicationUserValidator : Microsoft.AspNet.Identity.UserValidator<ApplicationUser, int>
    {
        private ApplicationUserManager Manager;

        public ApplicationUserValidator(ApplicationUserManager manager)
            : base(manager)
        {
            Manager = manager;
        }

        public override async Task<IdentityResult> ValidateAsync(ApplicationUser item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            var errors = new List<string>();
            // ValidateAsync does not call the base validation, so only the checks in
            // ValidateUserName run here, including for the RequireUniqueEmail setting made in
            // Create.
            await ValidateUserName(item, errors);
            if (errors.Count > 0)
            {
                return IdentityResult.Failed(errors.ToArray());
            }
            return IdentityResult.Success;
        }

        private async Task ValidateUserName(ApplicationUser user, List<string> errors)
        {
            if (String.IsNullOrWhiteSpace(user.UserName))
            {
                errors.Add(String.Format(CultureInfo.CurrentCulture, "{0} cannot be null or empty.", "Username"));
            }
            else if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(user.UserName, @"^[A-Za-z0-9@_\.]+$"))
            {
                errors.Add(String.Format(CultureInfo.CurrentCulture, "Username {0} is invalid, can only contain letters or digits.", user.UserName));
            }
            else
            {
                var owner = await Manager.FindByNameAsync(user.UserName);
                // A match with the same Id is the user itself, so saving an existing user under
                // its own name is not an error.
                if (owner != null && !EqualityComparer<int>.Default.Equals(owner.Id, user.Id))
                {
                    errors.Add(String.Format(CultureInfo.CurrentCulture, "Username {0} is already taken.", user.UserName));
                }
            }
        }
    }
}
