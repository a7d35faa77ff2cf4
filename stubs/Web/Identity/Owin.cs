// Stand-in for Microsoft.AspNet.Identity.Owin: per-request instances (CreatePerOwinContext, IdentityFactoryOptions, Get<T>/GetUserManager), SignInManager, the two-factor cookies and DataProtectorTokenProvider.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    /// <summary>
    /// Provides one instance per request. CreatePerOwinContext adds middleware that stores a lazily
    /// built value in the OwinContext under a key made from the type's assembly-qualified name.
    /// Get&lt;T&gt; unwraps that value, and the middleware disposes it after the rest of the
    /// pipeline has run. SignInManager offers only the two-factor steps, reading the user id back
    /// from the passive TwoFactorCookie.
    /// </summary>
    public interface IIdentityFactoryProvider<T> where T : IDisposable
    {
        T Create(IdentityFactoryOptions<T> options, IOwinContext context);
        void Dispose(IdentityFactoryOptions<T> options, T instance);
    }

    public class IdentityFactoryProvider<T> : IIdentityFactoryProvider<T> where T : class, IDisposable
    {
        public Func<IdentityFactoryOptions<T>, IOwinContext, T> OnCreate { get; set; }
        public Action<IdentityFactoryOptions<T>, T> OnDispose { get; set; } = (options, instance) => instance?.Dispose();
        public virtual T Create(IdentityFactoryOptions<T> options, IOwinContext context) => OnCreate?.Invoke(options, context);
        public virtual void Dispose(IdentityFactoryOptions<T> options, T instance) => OnDispose?.Invoke(options, instance);
    }

    public class IdentityFactoryOptions<T> where T : IDisposable
    {
        public IDataProtectionProvider DataProtectionProvider { get; set; }
        public IIdentityFactoryProvider<T> Provider { get; set; }
    }

    /// <summary>Creates the instance as the request enters the pipeline, keeps it in the OwinContext and disposes it when the request ends.</summary>
    public class IdentityFactoryMiddleware<TResult, TOptions> : OwinMiddleware where TResult : IDisposable where TOptions : IdentityFactoryOptions<TResult>
    {
        public IdentityFactoryMiddleware(OwinMiddleware next, TOptions options) : base(next) { Options = options; }

        public TOptions Options { get; }

        /// <summary>The instance is made on first use in the request, so it sees what the request set before (such as the company).</summary>
        public override async Task Invoke(IOwinContext context)
        {
            var instance = new Lazy<TResult>(() => Options.Provider.Create(Options, context));
            try
            {
                context.Set<object>("AspNet.Identity.Owin:" + typeof(TResult).AssemblyQualifiedName, instance);
                if (Next != null) await Next.Invoke(context);
            }
            finally
            {
                // An instance that nothing asked for during the request is never built and so
                // never disposed; the library's middleware builds it before calling the next
                // component and always disposes it.
                if (instance.IsValueCreated) Options.Provider.Dispose(Options, instance.Value);
            }
        }
    }

    public static class OwinContextExtensions
    {
        public static IOwinContext Set<T>(this IOwinContext context, T value) => context.Set("AspNet.Identity.Owin:" + typeof(T).AssemblyQualifiedName, value);
        public static T Get<T>(this IOwinContext context)
        {
            var value = context.Get<object>("AspNet.Identity.Owin:" + typeof(T).AssemblyQualifiedName);
            // A stored Lazy<T> is forced here, so the first Get in a request builds the instance,
            // whereas the library's Get returns the stored value as it is; a value of another type
            // gives default(T).
            return value is Lazy<T> lazy ? lazy.Value : value is T instance ? instance : default(T);
        }
        public static TManager GetUserManager<TManager>(this IOwinContext context) => context.Get<TManager>();
    }

    /// <summary>Signs users in with the application cookie; the TwoFactorCookie holds the user between password and code.</summary>
    public class SignInManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public SignInManager(UserManager<TUser, TKey> userManager, IAuthenticationManager authenticationManager)
        {
            UserManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            AuthenticationManager = authenticationManager ?? throw new ArgumentNullException(nameof(authenticationManager));
        }

        public string AuthenticationType { get; set; } = DefaultAuthenticationTypes.ApplicationCookie;
        public UserManager<TUser, TKey> UserManager { get; set; }
        public IAuthenticationManager AuthenticationManager { get; set; }

        public virtual Task<ClaimsIdentity> CreateUserIdentityAsync(TUser user) => UserManager.CreateIdentityAsync(user, AuthenticationType);
        public virtual string ConvertIdToString(TKey id) => Convert.ToString(id, CultureInfo.InvariantCulture);
        public virtual TKey ConvertIdFromString(string id) => id == null ? default(TKey) : (TKey)Convert.ChangeType(id, typeof(TKey), CultureInfo.InvariantCulture);

        /// <summary>The user id in the TwoFactorCookie (set after the password step), or default(TKey).</summary>
        public virtual async Task<TKey> GetVerifiedUserIdAsync()
        {
            var result = await AuthenticationManager.AuthenticateAsync(DefaultAuthenticationTypes.TwoFactorCookie);
            var id = result?.Identity?.FindFirstValue(ClaimTypes.NameIdentifier);
            return string.IsNullOrEmpty(id) ? default(TKey) : ConvertIdFromString(id);
        }

        public virtual async Task<bool> HasBeenVerifiedAsync() => !EqualityComparer<TKey>.Default.Equals(await GetVerifiedUserIdAsync(), default(TKey));

        /// <summary>Generates the provider's code for the verified user and sends it through the provider.</summary>
        public virtual async Task<bool> SendTwoFactorCodeAsync(string provider)
        {
            var userId = await GetVerifiedUserIdAsync();
            if (EqualityComparer<TKey>.Default.Equals(userId, default(TKey))) return false;
            var token = await UserManager.GenerateTwoFactorTokenAsync(userId, provider);
            await UserManager.NotifyTwoFactorTokenAsync(userId, provider, token);
            return true;
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public static class SignInManagerExtensions
    {
        public static TKey GetVerifiedUserId<TUser, TKey>(this SignInManager<TUser, TKey> manager) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            return Task.Run(() => manager.GetVerifiedUserIdAsync()).GetAwaiter().GetResult();
        }
    }

    /// <summary>Set as the manager's UserTokenProvider; the site asks it for no token.</summary>
    public class DataProtectorTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// The protector is dropped and the class has no token methods, while the library's
        /// provider issues and validates tokens with it.
        /// </summary>
        public DataProtectorTokenProvider(IDataProtector protector) { }
    }
}

namespace Microsoft.Owin.Security
{
    public static class AuthenticationManagerExtensions
    {
        public static ClaimsIdentity CreateTwoFactorRememberBrowserIdentity(this IAuthenticationManager manager, string userId)
        {
            return new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userId), new Claim(ClaimTypes.NameIdentifier, userId) }, DefaultAuthenticationTypes.TwoFactorRememberBrowserCookie);
        }
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        /// <summary>One instance per request, available as context.Get&lt;T&gt;(), disposed at the end of the request.</summary>
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
            => app.CreatePerOwinContext<T>((options, context) => createCallback());

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
            => app.CreatePerOwinContext(createCallback, (options, instance) => instance?.Dispose());

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback, Action<IdentityFactoryOptions<T>, T> disposeCallback) where T : class, IDisposable
        {
            return app.Use(typeof(IdentityFactoryMiddleware<T, IdentityFactoryOptions<T>>), new IdentityFactoryOptions<T>
            {
                DataProtectionProvider = app.GetDataProtectionProvider(),
                Provider = new IdentityFactoryProvider<T> { OnCreate = createCallback, OnDispose = disposeCallback },
            });
        }

        /// <summary>Passive cookie holding the user id between the password step and the code step.</summary>
        public static void UseTwoFactorSignInCookie(this IAppBuilder app, string authenticationType, TimeSpan expires)
        {
            app.UseCookieAuthentication(new CookieAuthenticationOptions { AuthenticationType = authenticationType, AuthenticationMode = AuthenticationMode.Passive, ExpireTimeSpan = expires });
        }

        /// <summary>Passive cookie that marks a browser as remembered for two-factor sign-in.</summary>
        public static void UseTwoFactorRememberBrowserCookie(this IAppBuilder app, string authenticationType)
        {
            app.UseCookieAuthentication(new CookieAuthenticationOptions { AuthenticationType = authenticationType, AuthenticationMode = AuthenticationMode.Passive });
        }
    }
}
