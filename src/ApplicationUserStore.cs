/*
 * Entity Framework user store for ApplicationUser that adds a lookup by external directory user
 * name, choosing the column by provider name.
 */
using braneTra.Web.Models;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace braneTra.Web
{
    public class ApplicationUserStore : UserStore<ApplicationUser, ApplicationRole, int, ApplicationUserLogin, ApplicationUserRole, ApplicationUserClaim>
    {
        public ApplicationUserStore(ApplicationDbContext context)
            : base(context)
        {
        }

        public async Task<ApplicationUser> FindByExternalUserNameAsync(string userName, string provider)
        {
            ApplicationUser user = null;

            // Only "AzureAD" and "Windows" are recognised; any other provider returns null without
            // a query, and when several users match, the first one is returned.
            if (provider == "AzureAD")
            {
                user = await (Context as ApplicationDbContext).Users.Where(w => w.strAzureADUserName == userName).FirstOrDefaultAsync();
            }
            else if (provider == "Windows")
            {
                user = await (Context as ApplicationDbContext).Users.Where(w => w.strADUserName == userName).FirstOrDefaultAsync();
            }

            return user;
        }
    }
}
