// Stand-in for IdentityServer3's OWIN environment extensions: the partial login (a sign-in that
// waits for a page of the site, such as the company choice) is kept in a passive cookie.
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace IdentityServer3.Core.Extensions
{
    public static class OwinEnvironmentExtensions
    {
        public const string PartialLoginType = "idsrv.partial";

        public static async Task<ClaimsIdentity> GetIdentityServerPartialLoginAsync(this IDictionary<string, object> env)
        {
            var result = await new OwinContext(env).Authentication.AuthenticateAsync(PartialLoginType);
            return result?.Identity;
        }
    }
}

namespace IdentityServer3.Core.Configuration
{
    /// <summary>Registers the services of the sign-in server: one instance, or a type made per use.</summary>
    public class Registration<T> where T : class
    {
        public Registration(T instance) { Instance = instance; }
        public Registration() { Type = typeof(T); }
        protected Registration(System.Type type) { Type = type; }
        public T Instance { get; }
        public System.Type Type { get; }
    }

    public class Registration<T, TImpl> : Registration<T> where T : class where TImpl : T
    {
        public Registration() : base(typeof(TImpl)) { }
    }
}
