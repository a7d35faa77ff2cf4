using braneTra.Web.Models;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;

namespace braneTra.Web
{
    /// <summary>The "Email Code" provider: codes are made and checked as the phone provider does, from the user's secret.</summary>
    public class ApplicationEmailTokenProvider : EmailTokenProvider<ApplicationUser, int>
    {
        private readonly ApplicationPhoneNumberTokenProvider _codes = new ApplicationPhoneNumberTokenProvider();

        public override Task<string> GenerateAsync(string purpose, UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            return _codes.GenerateAsync(purpose, manager, user);
        }

        public override Task<bool> ValidateAsync(string purpose, string token, UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            return _codes.ValidateAsync(purpose, token, manager, user);
        }

        public override Task<bool> IsValidProviderForUserAsync(UserManager<ApplicationUser, int> manager, ApplicationUser user)
        {
            return Task.FromResult(user.strTFACodeNotifMedium == "Email");
        }
    }
}
