// Stand-in for Microsoft.Owin.Security.Cookies: CookieAuthenticationOptions and the cookie middleware (protected ticket cookie, sliding renewal, sign-in/sign-out, 401 → LoginPath redirect), plus app.UseCookieAuthentication.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
        public const string ReturnUrlParameter = "ReturnUrl";
    }

    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions() : base(CookieAuthenticationDefaults.AuthenticationType)
        {
            ReturnUrlParameter = CookieAuthenticationDefaults.ReturnUrlParameter;
            ExpireTimeSpan = TimeSpan.FromDays(14);
            SlidingExpiration = true;
        }

        /// <summary>
        /// Fixed to ".AspNet." plus the authentication type; in Katana this is only the default of
        /// a settable CookieName.
        /// </summary>
        public string CookieName => ".AspNet." + AuthenticationType;
        public TimeSpan ExpireTimeSpan { get; set; }
        public bool SlidingExpiration { get; set; }
        public PathString LoginPath { get; set; }
        public string ReturnUrlParameter { get; set; }
        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
    }

    public class CookieAuthenticationMiddleware : AuthenticationMiddleware<CookieAuthenticationOptions>
    {
        public CookieAuthenticationMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, CookieAuthenticationOptions options) : base(next, options)
        {
            if (Options.TicketDataFormat == null)
            {
                Options.TicketDataFormat = new TicketDataFormat(app.CreateDataProtector(typeof(CookieAuthenticationMiddleware).FullName, Options.AuthenticationType, "v1"));
            }
        }

        protected override AuthenticationHandler<CookieAuthenticationOptions> CreateHandler() => new CookieAuthenticationHandler();
    }

    internal sealed class CookieAuthenticationHandler : AuthenticationHandler<CookieAuthenticationOptions>
    {
        private bool _shouldRenew;
        private DateTimeOffset _renewIssuedUtc, _renewExpiresUtc;

        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            var ticket = Options.TicketDataFormat.Unprotect(Request.Cookies[Options.CookieName]);
            if (ticket?.Identity == null) return Task.FromResult<AuthenticationTicket>(null);

            var now = DateTimeOffset.UtcNow;
            var issued = ticket.Properties.IssuedUtc;
            var expires = ticket.Properties.ExpiresUtc;
            if (expires.HasValue && expires.Value < now) return Task.FromResult<AuthenticationTicket>(null);

            // Sliding expiration: once more than half of the lifetime has gone, issue a fresh cookie.
            if (Options.SlidingExpiration && issued.HasValue && expires.HasValue && ticket.Properties.AllowRefresh != false && expires.Value - now < now - issued.Value)
            {
                _shouldRenew = true;
                _renewIssuedUtc = now;
                _renewExpiresUtc = now + (expires.Value - issued.Value);
            }
            return Task.FromResult(ticket);
        }

        protected override async Task ApplyResponseGrantAsync()
        {
            var signin = LookupSignIn(Options.AuthenticationType);
            var signout = LookupSignOut(Options.AuthenticationType, Options.AuthenticationMode);
            if (signin == null && signout == null && !_shouldRenew) return;

            var cookieOptions = new CookieOptions
            {
                HttpOnly = true,
                Path = Request.PathBase.HasValue ? Request.PathBase.Value : "/",
                Secure = Request.IsSecure,
            };

            // Sign-in here only writes the cookie; Katana's handler, when the sign-in happens on a
            // request to LoginPath, also redirects to that request's ReturnUrl.
            if (signin != null)
            {
                var properties = signin.Properties;
                var issued = properties.IssuedUtc ?? DateTimeOffset.UtcNow;
                properties.IssuedUtc = issued;
                if (!properties.ExpiresUtc.HasValue) properties.ExpiresUtc = issued.Add(Options.ExpireTimeSpan);
                if (properties.IsPersistent) cookieOptions.Expires = properties.ExpiresUtc.Value.UtcDateTime;
                Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(new AuthenticationTicket(signin.Identity, properties)), cookieOptions);
            }
            else if (signout != null)
            {
                Response.Cookies.Delete(Options.CookieName, cookieOptions);
            }
            else
            {
                var ticket = await AuthenticateAsync();
                if (ticket == null) return;
                var properties = ticket.Properties.Copy();
                properties.IssuedUtc = _renewIssuedUtc;
                properties.ExpiresUtc = _renewExpiresUtc;
                if (properties.IsPersistent) cookieOptions.Expires = _renewExpiresUtc.UtcDateTime;
                Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(new AuthenticationTicket(ticket.Identity, properties)), cookieOptions);
            }
        }

        /// <summary>A 401 for a page becomes a redirect to LoginPath?ReturnUrl=&lt;path and query&gt;; AJAX and Web API requests keep their 401.</summary>
        protected override Task ApplyResponseChallengeAsync()
        {
            if (Response.StatusCode != 401 || !Options.LoginPath.HasValue) return Task.CompletedTask;
            var challenge = LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode);
            // Katana redirects every non-AJAX challenge, Web API requests included, and marks AJAX
            // 401s with an X-Responded-JSON header; this stub also keeps the 401 for paths with an
            // api segment or a Web API handler, and adds no header.
            if (challenge == null || IsAjaxRequest() || IsWebApiRequest()) return Task.CompletedTask;

            var returnUrl = challenge.Properties.RedirectUri;
            if (string.IsNullOrEmpty(returnUrl)) returnUrl = Request.PathBase.Value + Request.Path.Value + Request.QueryString.ToUriComponent();
            Response.Redirect(Request.PathBase.Value + Options.LoginPath.Value + new QueryString(Options.ReturnUrlParameter, returnUrl).ToUriComponent());
            return Task.CompletedTask;
        }

        private bool IsAjaxRequest()
        {
            return string.Equals(Request.Headers.Get("X-Requested-With"), "XMLHttpRequest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Request.Query.Get("X-Requested-With"), "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsWebApiRequest()
        {
            if (Request.Path.Value?.Split('/').Any(s => string.Equals(s, "api", StringComparison.OrdinalIgnoreCase)) == true) return true;
            var http = Context.Get<System.Web.HttpContextBase>("System.Web.HttpContextBase");
            return http != null && (http.Items.Contains("MS_HttpRequestMessage") || (http.Handler?.GetType().Namespace ?? string.Empty).StartsWith("System.Web.Http", StringComparison.Ordinal));
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            return app.Use(typeof(CookieAuthenticationMiddleware), app, options ?? throw new ArgumentNullException(nameof(options)));
        }
    }
}
