// Stand-in for Microsoft.Owin.Security.OAuth: OAuthAuthorizationServerOptions (token formats only; no token endpoint is served) and the bearer-token middleware (Authorization: Bearer → unprotect → expiry check → request user), plus app.UseOAuthBearerAuthentication.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// Access tokens are readable only if they were protected under the purposes
    /// "Microsoft.Owin.Security.OAuth", "Access_Token", "v1" with the same provider secret, unless
    /// AccessTokenFormat is set. A ticket that fails to unprotect or has expired simply leaves the
    /// request anonymous.
    /// </summary>
    public static class OAuthDefaults
    {
        public const string AuthenticationType = "Bearer";
    }

    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions() : base(OAuthDefaults.AuthenticationType) { }

        public bool AllowInsecureHttp { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public ISecureDataFormat<AuthenticationTicket> RefreshTokenFormat { get; set; }
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions() : base(OAuthDefaults.AuthenticationType) { }

        public string Challenge { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    public class OAuthBearerAuthenticationMiddleware : AuthenticationMiddleware<OAuthBearerAuthenticationOptions>
    {
        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, OAuthBearerAuthenticationOptions options) : base(next, options)
        {
            if (string.IsNullOrEmpty(Options.Challenge))
                Options.Challenge = "Bearer";
            if (Options.AccessTokenFormat == null)
                Options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector("Microsoft.Owin.Security.OAuth", "Access_Token", "v1"));
        }

        protected override AuthenticationHandler<OAuthBearerAuthenticationOptions> CreateHandler() => new OAuthBearerAuthenticationHandler();
    }

    internal sealed class OAuthBearerAuthenticationHandler : AuthenticationHandler<OAuthBearerAuthenticationOptions>
    {
        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            // Katana's bearer options also carry a Provider that can supply the token from
            // elsewhere or reject the identity. This stub has no such hook and reads only the
            // Authorization header.
            var header = Request.Headers.Get("Authorization");
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult<AuthenticationTicket>(null);

            var ticket = Options.AccessTokenFormat.Unprotect(header.Substring("Bearer ".Length).Trim());
            if (ticket?.Identity == null) return Task.FromResult<AuthenticationTicket>(null);
            if (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < DateTimeOffset.UtcNow)
                return Task.FromResult<AuthenticationTicket>(null);
            return Task.FromResult(ticket);
        }

        protected override Task ApplyResponseChallengeAsync()
        {
            if (Response.StatusCode == 401 && LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) != null)
                Response.Headers.AppendValues("WWW-Authenticate", Options.Challenge);
            return Task.CompletedTask;
        }
    }
}

namespace Owin
{
    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), app, options ?? throw new ArgumentNullException(nameof(options)));
        }
    }
}
