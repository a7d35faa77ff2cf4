// Stand-in for Microsoft.Owin.Security: IAuthenticationManager, AuthenticationProperties, AuthenticationTicket, AuthenticateResult, AuthenticationMode, ISecureDataFormat and the handler/middleware base classes of the cookie and bearer middlewares.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security
{
    /// <summary>Active: reads every request and answers 401s. Passive: reads only when asked, challenges only when named.</summary>
    public enum AuthenticationMode { Active = 0, Passive = 1 }

    /// <summary>State kept with a ticket: the dictionary is what gets serialized; the typed members are views on it.</summary>
    public class AuthenticationProperties
    {
        public AuthenticationProperties() : this(null) { }
        public AuthenticationProperties(IDictionary<string, string> dictionary) { Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal); }

        public IDictionary<string, string> Dictionary { get; }
        public bool IsPersistent { get => Dictionary.ContainsKey(".persistent"); set => Put(".persistent", value ? "" : null); }
        public string RedirectUri { get => Dictionary.TryGetValue(".redirect", out var v) ? v : null; set => Put(".redirect", value); }
        public DateTimeOffset? IssuedUtc { get => GetDate(".issued"); set => Put(".issued", value?.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture)); }
        public DateTimeOffset? ExpiresUtc { get => GetDate(".expires"); set => Put(".expires", value?.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture)); }
        public bool? AllowRefresh { get => Dictionary.TryGetValue(".refresh", out var v) && bool.TryParse(v, out var b) ? b : (bool?)null; set => Put(".refresh", value?.ToString()); }

        private DateTimeOffset? GetDate(string key)
        {
            return Dictionary.TryGetValue(key, out var v) && DateTimeOffset.TryParseExact(v, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : (DateTimeOffset?)null;
        }

        private void Put(string key, string value) { if (value == null) Dictionary.Remove(key); else Dictionary[key] = value; }
        internal AuthenticationProperties Copy() => new AuthenticationProperties(new Dictionary<string, string>(Dictionary, StringComparer.Ordinal));
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties) { Identity = identity; Properties = properties ?? new AuthenticationProperties(); }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationDescription
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
        public string AuthenticationType { get => Properties.TryGetValue("AuthenticationType", out var v) ? v as string : null; set => Properties["AuthenticationType"] = value; }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(IIdentity identity, AuthenticationProperties properties, AuthenticationDescription description)
        {
            Identity = identity == null ? null : identity as ClaimsIdentity ?? new ClaimsIdentity(identity);
            Properties = properties ?? new AuthenticationProperties();
            Description = description ?? new AuthenticationDescription();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
        public AuthenticationDescription Description { get; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsIdentity identity, AuthenticationProperties properties) : this(new ClaimsPrincipal(identity), properties) { }
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties) { Principal = principal; Properties = properties ?? new AuthenticationProperties(); }
        public ClaimsPrincipal Principal { get; }
        public ClaimsIdentity Identity => Principal.Identities.FirstOrDefault();
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes, AuthenticationProperties properties = null) { AuthenticationTypes = authenticationTypes ?? new string[0]; Properties = properties ?? new AuthenticationProperties(); }
        /// <summary>Empty means every authentication type.</summary>
        public string[] AuthenticationTypes { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties) { AuthenticationTypes = authenticationTypes ?? new string[0]; Properties = properties ?? new AuthenticationProperties(); }
        public string[] AuthenticationTypes { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }
        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }
        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }
        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void Challenge(params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignIn(params ClaimsIdentity[] identities);
        void SignOut(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignOut(params string[] authenticationTypes);
    }

    /// <summary>
    /// The authentication view of one request. Sign-in, sign-out and challenge are recorded in the
    /// environment; the authentication middlewares of the matching types carry them out when the
    /// response headers are written.
    /// </summary>
    internal sealed class AuthenticationManager : IAuthenticationManager
    {
        private const string HandlersKey = "security.Handlers", GrantKey = "security.SignIn", RevokeKey = "security.SignOut", ChallengeKey = "security.Challenge";
        private readonly IOwinContext _context;

        public AuthenticationManager(IOwinContext context) { _context = context; }

        public ClaimsPrincipal User { get => _context.Request.User is IPrincipal p ? p as ClaimsPrincipal ?? new ClaimsPrincipal(p) : null; set => _context.Request.User = value; }
        public AuthenticationResponseGrant AuthenticationResponseGrant { get => _context.Get<AuthenticationResponseGrant>(GrantKey); set => _context.Set(GrantKey, value); }
        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get => _context.Get<AuthenticationResponseRevoke>(RevokeKey); set => _context.Set(RevokeKey, value); }
        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get => _context.Get<AuthenticationResponseChallenge>(ChallengeKey); set => _context.Set(ChallengeKey, value); }

        internal static List<AuthenticationHandler> Handlers(IOwinContext context)
        {
            var list = context.Get<List<AuthenticationHandler>>(HandlersKey);
            if (list == null) context.Set(HandlersKey, list = new List<AuthenticationHandler>());
            return list;
        }

        /// <summary>The ticket of that type read from this request by its middleware, or null.</summary>
        public async Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            var handler = Handlers(_context).FirstOrDefault(h => h.BaseOptions.AuthenticationType == authenticationType);
            var ticket = handler == null ? null : await handler.AuthenticateAsync();
            return ticket?.Identity == null ? null : new AuthenticateResult(ticket.Identity, ticket.Properties, handler.BaseOptions.Description);
        }

        public void Challenge(params string[] authenticationTypes) => Challenge(new AuthenticationProperties(), authenticationTypes);

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            var prior = AuthenticationResponseChallenge;
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge((prior?.AuthenticationTypes ?? new string[0]).Concat(authenticationTypes ?? new string[0]).Distinct().ToArray(), properties ?? prior?.Properties);
        }

        public void SignIn(params ClaimsIdentity[] identities) => SignIn(new AuthenticationProperties(), identities);

        /// <summary>Adds the identities to the grant; each replaces an earlier one of its type and cancels a pending sign-out of its type.</summary>
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            identities = (identities ?? new ClaimsIdentity[0]).Where(i => i != null).ToArray();
            var types = identities.Select(i => i.AuthenticationType).ToList();
            var revoke = AuthenticationResponseRevoke;
            if (revoke != null && revoke.AuthenticationTypes.Length > 0)
            {
                var left = revoke.AuthenticationTypes.Except(types).ToArray();
                AuthenticationResponseRevoke = left.Length == 0 ? null : new AuthenticationResponseRevoke(left, revoke.Properties);
            }
            var kept = AuthenticationResponseGrant?.Principal.Identities.Where(i => !types.Contains(i.AuthenticationType)) ?? Enumerable.Empty<ClaimsIdentity>();
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(kept.Concat(identities)), properties);
        }

        public void SignOut(params string[] authenticationTypes) => SignOut(new AuthenticationProperties(), authenticationTypes);

        /// <summary>Records a sign-out of the types (none named: every type) and drops pending sign-ins of them.</summary>
        public void SignOut(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            authenticationTypes = authenticationTypes ?? new string[0];
            var prior = AuthenticationResponseRevoke;
            var all = authenticationTypes.Length == 0 || (prior != null && prior.AuthenticationTypes.Length == 0);
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(all ? new string[0] : (prior?.AuthenticationTypes ?? new string[0]).Concat(authenticationTypes).Distinct().ToArray(), properties);
            var grant = AuthenticationResponseGrant;
            if (grant != null)
            {
                var kept = all ? new List<ClaimsIdentity>() : grant.Principal.Identities.Where(i => !authenticationTypes.Contains(i.AuthenticationType)).ToList();
                AuthenticationResponseGrant = kept.Count == 0 ? null : new AuthenticationResponseGrant(new ClaimsPrincipal(kept), grant.Properties);
            }
        }
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            Description = new AuthenticationDescription { AuthenticationType = authenticationType };
        }

        public string AuthenticationType { get => Description.AuthenticationType; set => Description.AuthenticationType = value; }
        public AuthenticationMode AuthenticationMode { get; set; } = AuthenticationMode.Active;
        public AuthenticationDescription Description { get; set; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>Runs one handler per request around the rest of the pipeline.</summary>
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options) : base(next) { Options = options ?? throw new ArgumentNullException(nameof(options)); }

        public TOptions Options { get; set; }

        public override async Task Invoke(IOwinContext context)
        {
            var handler = CreateHandler();
            await handler.Initialize(Options, context);
            try
            {
                if (!await handler.InvokeAsync() && Next != null) await Next.Invoke(context);
            }
            finally
            {
                // Because this runs in a finally block, sign-in, sign-out and challenge are
                // applied even when a later middleware throws; in Katana the middleware awaits the
                // rest of the pipeline first and applies the response only after it returns
                // normally, through its teardown step.
                await handler.ApplyResponseAsync();
            }
        }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();
    }

    /// <summary>
    /// Per-request work of an authentication middleware: reads the request's credentials once, puts
    /// the identity on the request user in Active mode, and applies sign-in, sign-out and challenge
    /// to the response when the host is about to send headers (or at the end of the pipeline).
    /// </summary>
    public abstract class AuthenticationHandler
    {
        private Task<AuthenticationTicket> _authenticate;
        private Task _applied;
        private readonly object _applyLock = new object();

        protected IOwinContext Context { get; private set; }
        protected IOwinRequest Request => Context.Request;
        protected IOwinResponse Response => Context.Response;
        internal AuthenticationOptions BaseOptions { get; private set; }

        protected async Task BaseInitializeAsync(AuthenticationOptions options, IOwinContext context)
        {
            BaseOptions = options;
            Context = context;
            AuthenticationManager.Handlers(context).Add(this);
            if (context.Environment.ContainsKey("server.OnSendingHeaders"))
                Response.OnSendingHeaders(state => ((AuthenticationHandler)state).ApplyResponseAsync().GetAwaiter().GetResult(), this);
            if (options.AuthenticationMode == AuthenticationMode.Active)
            {
                var ticket = await AuthenticateAsync();
                if (ticket?.Identity != null) AddUserIdentity(ticket.Identity);
            }
        }

        /// <summary>The request's ticket of this type, or null; read once per request.</summary>
        public Task<AuthenticationTicket> AuthenticateAsync() => _authenticate ?? (_authenticate = AuthenticateCoreAsync());

        protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();

        /// <summary>True when the handler answered the request itself (the rest of the pipeline is skipped).</summary>
        public virtual Task<bool> InvokeAsync() => Task.FromResult(false);

        /// <summary>Applied once; the host's sending of headers and the end of the chain may ask from two threads, and both wait for the same work.</summary>
        internal Task ApplyResponseAsync()
        {
            lock (_applyLock) return _applied ?? (_applied = ApplyCoreAsync());
        }

        private async Task ApplyCoreAsync()
        {
            await ApplyResponseGrantAsync();
            await ApplyResponseChallengeAsync();
        }

        protected virtual Task ApplyResponseGrantAsync() => Task.CompletedTask;
        protected virtual Task ApplyResponseChallengeAsync() => Task.CompletedTask;

        /// <summary>The new identity comes first; earlier authenticated identities stay on the principal.</summary>
        protected void AddUserIdentity(IIdentity identity)
        {
            var principal = new ClaimsPrincipal(identity);
            if (Request.User is ClaimsPrincipal existing) principal.AddIdentities(existing.Identities.Where(i => i.IsAuthenticated));
            else if (Request.User?.Identity?.IsAuthenticated == true) principal.AddIdentity(new ClaimsIdentity(Request.User.Identity));
            Request.User = principal;
        }

        /// <summary>The pending sign-in of that type, with its own copy of the properties.</summary>
        protected AuthenticationResponseGrant LookupSignIn(string authenticationType)
        {
            var grant = Context.Authentication.AuthenticationResponseGrant;
            var identity = grant?.Principal.Identities.FirstOrDefault(i => i.AuthenticationType == authenticationType);
            return identity == null ? null : new AuthenticationResponseGrant(identity, grant.Properties.Copy());
        }

        /// <summary>The pending sign-out of that type; a sign-out naming no type covers every type.</summary>
        protected AuthenticationResponseRevoke LookupSignOut(string authenticationType, AuthenticationMode mode)
        {
            var revoke = Context.Authentication.AuthenticationResponseRevoke;
            // The mode argument is ignored here, so a sign-out that names no type reaches Passive
            // handlers as well; in Katana such a sign-out reaches only Active handlers.
            return revoke != null && (revoke.AuthenticationTypes.Length == 0 || revoke.AuthenticationTypes.Contains(authenticationType)) ? revoke : null;
        }

        /// <summary>The challenge this type must answer: a 401 naming no type reaches Active handlers only.</summary>
        protected AuthenticationResponseChallenge LookupChallenge(string authenticationType, AuthenticationMode mode)
        {
            var challenge = Context.Authentication.AuthenticationResponseChallenge;
            if (challenge == null || challenge.AuthenticationTypes.Length == 0)
                return mode == AuthenticationMode.Active ? challenge ?? new AuthenticationResponseChallenge(null, null) : null;
            return challenge.AuthenticationTypes.Contains(authenticationType) ? challenge : null;
        }
    }

    public abstract class AuthenticationHandler<TOptions> : AuthenticationHandler where TOptions : AuthenticationOptions
    {
        protected TOptions Options { get; private set; }

        internal Task Initialize(TOptions options, IOwinContext context)
        {
            Options = options;
            return BaseInitializeAsync(options, context);
        }
    }
}

namespace Microsoft.Owin.Security.Provider
{
    /// <summary>Base of the event contexts that providers receive.</summary>
    public abstract class BaseContext<TOptions>
    {
        protected BaseContext(IOwinContext context, TOptions options) { OwinContext = context; Options = options; }
        public IOwinContext OwinContext { get; }
        public TOptions Options { get; }
    }
}
