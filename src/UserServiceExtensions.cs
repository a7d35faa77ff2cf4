/*
 * Registers UserService as IdentityServer's user service, together with the user manager, user
 * store and database context it depends on, so the factory can construct them.
 */
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using braneTra.Web.Models;

namespace braneTra.Web
{
    public static class UserServiceExtensions
    {
        public static void ConfigureUserService(this IdentityServerServiceFactory factory)
        {
            factory.UserService = new Registration<IUserService, UserService>();
            factory.Register(new Registration<ApplicationUserManager>());
            factory.Register(new Registration<ApplicationUserStore>());
            factory.Register(new Registration<ApplicationDbContext>());
        }
    }
}
