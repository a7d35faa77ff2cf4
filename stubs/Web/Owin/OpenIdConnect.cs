// Stand-in for Microsoft.Owin.Security.OpenIdConnect, Microsoft.Owin.Logging (ILogger) and Microsoft.IdentityModel.Protocols (OpenIdConnectMessage). An id_token posted to RedirectUri signs in; a challenge cannot reach the provider, so it signs in the login_hint as the external user.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin;

namespace Microsoft.IdentityModel.Protocols
{
	/// <summary>
	/// Sign-in happens on two paths. On a POST to RedirectUri's path, InvokeAsync builds a ticket
	/// from the validated id_token with the unprotected state as its properties, lets
	/// SecurityTokenValidated replace it, signs it in and redirects. On a 401 with a matching
	/// challenge, ApplyResponseChallengeAsync signs in an identity whose sub, name and
	/// preferred_username are all the hint. State and nonce are protected with StateDataFormat,
	/// whose default protector is keyed to the middleware type and authentication type.
	/// </summary>
	public class OpenIdConnectMessage
	{
		public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();
		string G(string k) => Parameters.TryGetValue(k, out var v) ? v : null;
		public string State { get => G("state"); set => Parameters["state"] = value; }
		public string Nonce { get => G("nonce"); set => Parameters["nonce"] = value; }
		public string LoginHint { get => G("login_hint"); set => Parameters["login_hint"] = value; }
		public string IdToken => G("id_token");
	}
}

namespace Microsoft.Owin.Logging
{
	public interface ILogger { bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter); }

	public static class AppBuilderLoggerExtensions
	{
		/// <summary>
		/// T is ignored here: every logger writes through Trace, uses the event type as category
		/// and always returns true. Katana's default logger factory uses a TraceSource named after
		/// T.
		/// </summary>
		public static ILogger CreateLogger<T>(this IAppBuilder app) => new TraceLogger();
	}

	sealed class TraceLogger : ILogger
	{
		public bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter) { Trace.WriteLine(formatter(state, exception), eventType.ToString()); return true; }
	}
}

namespace Microsoft.Owin.Security.DataHandler
{
	public class PropertiesDataFormat : ISecureDataFormat<AuthenticationProperties>
	{
		readonly TicketDataFormat _tickets;
		/// <summary>
		/// Katana's PropertiesDataFormat serializes the properties alone. Here they travel inside a
		/// ticket with no identity, so state strings from Katana and from this stub do not read
		/// each other.
		/// </summary>
		public PropertiesDataFormat(DataProtection.IDataProtector protector) { _tickets = new TicketDataFormat(protector); }
		public string Protect(AuthenticationProperties data) => _tickets.Protect(new AuthenticationTicket(null, data));
		public AuthenticationProperties Unprotect(string protectedText) => _tickets.Unprotect(protectedText)?.Properties;
	}
}

namespace Microsoft.Owin.Security.Notifications
{
	public class SecurityTokenValidatedNotification<TMessage, TOptions> : Provider.BaseContext<TOptions>
	{
		public SecurityTokenValidatedNotification(IOwinContext context, TOptions options) : base(context, options) { }
		public AuthenticationTicket AuthenticationTicket { get; set; }
		public TMessage ProtocolMessage { get; set; }
	}
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
	public class OpenIdConnectAuthenticationNotifications
	{
		public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; }
	}

	public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
	{
		public OpenIdConnectAuthenticationOptions(string authenticationType = "OpenIdConnect") : base(authenticationType) { }
		public string RedirectUri { get; set; }
		public string SignInAsAuthenticationType { get; set; }
		public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; }
		public TokenValidationParameters TokenValidationParameters { get; set; }
		public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
	}

	public class OpenIdConnectAuthenticationMiddleware : AuthenticationMiddleware<OpenIdConnectAuthenticationOptions>
	{
		readonly ILogger _logger;

		public OpenIdConnectAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, OpenIdConnectAuthenticationOptions options) : base(next, options)
		{
			_logger = app.CreateLogger<OpenIdConnectAuthenticationMiddleware>();
			if (Options.StateDataFormat == null) Options.StateDataFormat = new PropertiesDataFormat(DataProtection.AppBuilderExtensions.CreateDataProtector(app, GetType().FullName, Options.AuthenticationType));
		}

		protected override AuthenticationHandler<OpenIdConnectAuthenticationOptions> CreateHandler() => new OpenIdConnectAuthenticationHandler(_logger);
	}

	public class OpenIdConnectAuthenticationHandler : AuthenticationHandler<OpenIdConnectAuthenticationOptions>
	{
		readonly ILogger _logger;
		public OpenIdConnectAuthenticationHandler(ILogger logger) { _logger = logger; }

		bool IsRedirectPost => Request.Method == "POST" && Options.RedirectUri != null
			&& string.Equals(Request.PathBase.Value + Request.Path.Value, new Uri(new Uri("http://h/"), Options.RedirectUri).AbsolutePath, StringComparison.OrdinalIgnoreCase);

		protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
		{
			if (!IsRedirectPost) return null;
			var form = Context.Get<System.Web.HttpContextBase>("System.Web.HttpContextBase")?.Request.Form ?? System.Web.HttpUtility.ParseQueryString(new System.IO.StreamReader(Request.Body).ReadToEnd());
			var message = new OpenIdConnectMessage();
			foreach (var key in form.AllKeys.Where(k => k != null)) message.Parameters[key] = form[key];
			if (message.IdToken == null) return null;
			try
			{
				var principal = new JwtSecurityTokenHandler().ValidateToken(message.IdToken, Options.TokenValidationParameters, out _);
				var n = new SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(Context, Options)
				{
					AuthenticationTicket = new AuthenticationTicket(new ClaimsIdentity(principal.Claims, Options.SignInAsAuthenticationType), Options.StateDataFormat.Unprotect(message.State)),
					ProtocolMessage = message,
				};
				if (Options.Notifications?.SecurityTokenValidated != null) await Options.Notifications.SecurityTokenValidated(n);
				return n.AuthenticationTicket;
			}
			catch (Exception ex)
			{
				_logger.WriteCore(TraceEventType.Warning, 0, "OpenID Connect sign-in refused", ex, (s, e) => s + ": " + e.Message);
				return null;
			}
		}

		public override async Task<bool> InvokeAsync()
		{
			var ticket = IsRedirectPost ? await AuthenticateAsync() : null;
			if (ticket?.Identity == null) return false;
			Context.Authentication.SignIn(ticket.Properties, ticket.Identity);
			if (ticket.Properties.RedirectUri == null) { AddUserIdentity(ticket.Identity); return false; }
			Response.Redirect(ticket.Properties.RedirectUri);
			return true;
		}

		protected override async Task ApplyResponseChallengeAsync()
		{
			var challenge = Response.StatusCode == 401 ? LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) : null;
			if (challenge == null) return;
			var properties = challenge.Properties;
			properties.Dictionary.TryGetValue("login_hint", out var hint);
			if (string.IsNullOrWhiteSpace(hint))
			{
				Response.StatusCode = 400;
				await Response.WriteAsync("The " + Options.AuthenticationType + " sign-in needs a login_hint: the directory cannot be asked here.");
				return;
			}
			var nonce = DateTime.UtcNow.Ticks + "." + Guid.NewGuid().ToString("N");
			RememberNonce(new OpenIdConnectMessage { Nonce = nonce, LoginHint = hint, State = Options.StateDataFormat.Protect(properties) }, nonce);
			Context.Authentication.SignIn(properties, new ClaimsIdentity(new[] { "sub", "name", "preferred_username" }.Select(t => new Claim(t, hint, ClaimValueTypes.String, Options.AuthenticationType)), Options.SignInAsAuthenticationType, "name", "role"));
			Response.Redirect(properties.RedirectUri);
		}

		protected virtual void RememberNonce(OpenIdConnectMessage message, string nonce)
		{
			var properties = new AuthenticationProperties();
			properties.Dictionary["N"] = nonce;
			Response.Cookies.Append("OpenIdConnect.nonce." + Guid.NewGuid().ToString("N"), Convert.ToBase64String(Encoding.UTF8.GetBytes(Options.StateDataFormat.Protect(properties))), new CookieOptions { HttpOnly = true, Secure = Request.IsSecure });
		}
	}
}

namespace Owin
{
	public static class OpenIdConnectAuthenticationExtensions
	{
		public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options) => app.Use(typeof(OpenIdConnectAuthenticationMiddleware), app, options);
	}
}
