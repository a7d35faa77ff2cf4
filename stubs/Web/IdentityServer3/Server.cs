// Stand-in for IdentityServer3's OWIN host (app.UseIdentityServer) and environment extensions: /connect/authorize for implicit clients, external sign-in (/callback), partial logins in a protected cookie (/resume), id_token and access_token signed with the certificate, by form_post or fragment.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using IdentityServer3.Core;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Hosting;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using Microsoft.Owin;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Props = Microsoft.Owin.Security.AuthenticationProperties;
using Ticket = Microsoft.Owin.Security.AuthenticationTicket;
using Jwt = System.IdentityModel.Tokens.Jwt;
using Tokens = Microsoft.IdentityModel.Tokens;

namespace IdentityServer3.Core.Extensions
{
	public static class OwinEnvironmentExtensions
	{
		const string Partial = Constants.PartialSignInAuthenticationType;
		static readonly TicketDataFormat Format = new TicketDataFormat(new AppDataProtectionProvider().Create("IdentityServer3", Partial));
		static CookieOptions Options(IOwinContext c) => new CookieOptions { HttpOnly = true, Secure = c.Request.IsSecure };

		internal static Ticket GetPartialLogin(this IDictionary<string, object> env) => Format.Unprotect(new OwinContext(env).Request.Cookies[Partial]);

		internal static void SetPartialLogin(this IDictionary<string, object> env, IEnumerable<Claim> claims, Props properties)
		{
			var c = new OwinContext(env);
			c.Response.Cookies.Delete(Partial, Options(c));
			c.Response.Cookies.Append(Partial, Format.Protect(new Ticket(new ClaimsIdentity(claims, Partial, "name", "role"), properties)), Options(c));
		}

		public static Task<ClaimsIdentity> GetIdentityServerPartialLoginAsync(this IDictionary<string, object> env) => Task.FromResult(env.GetPartialLogin()?.Identity);

		public static Task UpdatePartialLoginClaimsAsync(this IDictionary<string, object> env, IEnumerable<Claim> claims)
		{
			var t = env.GetPartialLogin();
			if (t != null) env.SetPartialLogin(claims, t.Properties);
			return Task.CompletedTask;
		}

		public static Task<string> GetPartialLoginRestartUrlAsync(this IDictionary<string, object> env) => Task.FromResult(env.GetPartialLogin()?.Properties.RedirectUri);

		public static void RemovePartialLoginCookie(this IDictionary<string, object> env)
		{
			var c = new OwinContext(env);
			if (c.Request.Cookies[Partial] != null) c.Response.Cookies.Delete(Partial, Options(c));
		}

		public static string GetRequestId(this IDictionary<string, object> env) => env.TryGetValue("idsrv:RequestId", out var id) ? id as string : null;
		public static string GetSubjectId(this IPrincipal principal) => ((ClaimsPrincipal)principal).FindFirst("sub").Value;
	}
}

namespace Owin
{
	public static class UseIdentityServerExtension
	{
		public static IAppBuilder UseIdentityServer(this IAppBuilder app, IdentityServerOptions options)
		{
			app.UseCookieAuthentication(new Microsoft.Owin.Security.Cookies.CookieAuthenticationOptions { AuthenticationType = Constants.ExternalAuthenticationType, AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Passive });
			options.AuthenticationOptions?.IdentityProviders?.Invoke(app, Constants.ExternalAuthenticationType);
			return app.Use(typeof(IdentityServerMiddleware), options);
		}
	}
}

namespace IdentityServer3.Core.Hosting
{
	public class IdentityServerMiddleware : OwinMiddleware
	{
		readonly IdentityServerOptions _options;
		public IdentityServerMiddleware(OwinMiddleware next, IdentityServerOptions options) : base(next) { _options = options; }

		public override async Task Invoke(IOwinContext context)
		{
			context.Environment["idsrv:RequestId"] = Guid.NewGuid().ToString("N");
			var path = context.Request.Path.Value;
			// Only these three paths are served here, and every other request goes on to the next
			// middleware. The library also serves its own login, consent, logout, token and
			// discovery endpoints.
			if (path != "/connect/authorize" && path != "/callback" && path != "/resume") { await Next.Invoke(context); return; }
			var request = new SignInRequest { Options = _options, Ctx = context };
			try { await request.RunAsync(path); }
			finally { foreach (var made in request.Made.OfType<IDisposable>()) made.Dispose(); }
		}
	}

	internal sealed class SignInRequest
	{
		static readonly IDataProtector Protector = new AppDataProtectionProvider().Create("IdentityServer3", "signin");
		static readonly Microsoft.Owin.Security.DataHandler.Encoder.Base64UrlTextEncoder Encoder = new Microsoft.Owin.Security.DataHandler.Encoder.Base64UrlTextEncoder();
		static string SiteRoot => (HttpRuntime.AppDomainAppVirtualPath ?? "/").TrimEnd('/');
		public IdentityServerOptions Options;
		public IOwinContext Ctx;
		public readonly List<object> Made = new List<object>();
		System.Collections.Specialized.NameValueCollection _q;
		string _signin;
		Client _client;
		string[] _scopes;
		string Base => Ctx.Request.PathBase.Value;

		public async Task RunAsync(string path)
		{
			string raw = null;
			// Here the whole authorize query string travels in the signin parameter in protected
			// form, whereas the library keeps the sign-in message in a cookie and passes only its
			// id.
			if (path == "/connect/authorize") _signin = Encoder.Encode(Protector.Protect(Encoding.UTF8.GetBytes(raw = Ctx.Request.QueryString.Value ?? "")));
			else try { raw = Encoding.UTF8.GetString(Protector.Unprotect(Encoder.Decode(_signin = Ctx.Request.Query["signin"]))); } catch (Exception) { }
			var error = raw == null ? "The sign-in request is missing or has expired." : await ValidateAsync(raw);
			if (error != null) { await ErrorAsync(error); return; }

			var message = new SignInMessage { ClientId = _client.ClientId, LoginHint = _q["login_hint"], IdP = (_q["acr_values"] ?? "").Split(' ').FirstOrDefault(a => a.StartsWith("idp:"))?.Substring(4) };
			var users = (IUserService)Resolve(typeof(IUserService));
			if (path == "/connect/authorize")
			{
				var pre = new PreAuthenticationContext { SignInMessage = message };
				await users.PreAuthenticateAsync(pre);
				// When PreAuthenticateAsync gives no result, the request here must name an idp:
				// acr value or it ends on an error page. The library shows its local login page
				// instead.
				if (pre.AuthenticateResult != null) await CompleteAsync(users, pre.AuthenticateResult);
				else if (string.IsNullOrEmpty(message.IdP)) await ErrorAsync("No identity provider was named.");
				else
				{
					var props = new Props { RedirectUri = Base + "/callback?signin=" + _signin };
					props.Dictionary["idp"] = message.IdP;
					props.Dictionary["login_hint"] = message.LoginHint ?? "";
					Ctx.Authentication.Challenge(props, message.IdP);
				}
			}
			else if (path == "/callback")
			{
				var ext = await Ctx.Authentication.AuthenticateAsync(Constants.ExternalAuthenticationType);
				Ctx.Authentication.SignOut(Constants.ExternalAuthenticationType);
				if (ext == null) { await ErrorAsync("The external sign-in did not complete."); return; }
				var ctx = new ExternalAuthenticationContext
				{
					SignInMessage = message,
					ExternalIdentity = new ExternalIdentity { Provider = ext.Properties.Dictionary["idp"], ProviderId = ext.Identity.FindFirst("sub")?.Value, Claims = ext.Identity.Claims.ToList() },
				};
				await users.AuthenticateExternalAsync(ctx);
				await CompleteAsync(users, ctx.AuthenticateResult ?? new AuthenticateResult("Unable to authenticate."));
			}
			else
			{
				var partial = Ctx.Environment.GetPartialLogin();
				if (partial?.Properties.RedirectUri != Base + "/resume?signin=" + _signin) { await ErrorAsync("The sign-in has expired; please sign in again."); return; }
				Ctx.Environment.RemovePartialLoginCookie();
				await IssueAsync(users, new ClaimsPrincipal(partial.Identity));
			}
		}

		async Task<string> ValidateAsync(string raw)
		{
			_q = HttpUtility.ParseQueryString(raw);
			_client = await ((IClientStore)Resolve(typeof(IClientStore))).FindClientByIdAsync(_q["client_id"]);
			if (_client == null) return "Unknown client.";
			if (!_client.RedirectUris.Contains(_q["redirect_uri"])) return "The redirect_uri is not registered for this client.";
			// Only the implicit flow with id_token or id_token token is accepted here. The library
			// also handles the code and hybrid flows.
			if (_client.Flow != Flows.Implicit || _q["response_type"] != "id_token" && _q["response_type"] != "id_token token") return "The response_type is not allowed for this client.";
			_scopes = (_q["scope"] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var known = await ((IScopeStore)Resolve(typeof(IScopeStore))).FindScopesAsync(_scopes);
			if (!_scopes.Contains("openid") || _scopes.Any(s => !_client.AllowedScopes.Contains(s) || known.All(k => k.Name != s))) return "Invalid scope.";
			return string.IsNullOrEmpty(_q["nonce"]) ? "A nonce is required." : null;
		}

		async Task CompleteAsync(IUserService users, AuthenticateResult result)
		{
			if (result.IsError) await ErrorAsync(result.ErrorMessage);
			else if (!result.IsPartialSignIn) await IssueAsync(users, result.User);
			else
			{
				Ctx.Environment.SetPartialLogin(result.User.Claims, new Props { RedirectUri = Base + "/resume?signin=" + _signin });
				var target = result.PartialSignInRedirectPath;
				if (target.StartsWith("~/")) target = SiteRoot + target.Substring(1);
				Ctx.Response.Redirect(target + (target.Contains("?") ? "&" : "?") + "signin=" + _signin);
			}
		}

		async Task IssueAsync(IUserService users, ClaimsPrincipal user)
		{
			// Tokens are issued here without a consent step, whatever the client's RequireConsent
			// says. The library asks for consent first when that flag is set.
			var scopes = await ((IScopeStore)Resolve(typeof(IScopeStore))).FindScopesAsync(_scopes);
			var profile = new ProfileDataRequestContext { Subject = user, RequestedClaimTypes = scopes.Where(s => s.Type == ScopeType.Identity).SelectMany(s => s.Claims.Select(c => c.Name)).ToList() };
			await users.GetProfileDataAsync(profile);

			var own = new[] { "sub", "auth_time", "idp", "amr", "nonce" };
			var common = user.Claims.Where(c => own.Contains(c.Type)).Select(c => new Claim(c.Type, c.Value, c.ValueType)).ToList();
			var fields = new Dictionary<string, string> { ["id_token"] = Token(_client.ClientId, _client.IdentityTokenLifetime, common.Append(new Claim("nonce", _q["nonce"])).Concat((profile.IssuedClaims ?? new Claim[0]).Where(c => !own.Contains(c.Type)))) };
			// The id_token built above never carries an at_hash, even when an access token is
			// returned with it. The library adds one in that case.
			if (_q["response_type"] == "id_token token")
			{
				fields["access_token"] = Token(Options.IssuerUri + "/resources", _client.AccessTokenLifetime, common.Append(new Claim("client_id", _client.ClientId)).Concat(_scopes.Select(s => new Claim("scope", s))));
				fields["token_type"] = "Bearer";
				fields["expires_in"] = _client.AccessTokenLifetime.ToString();
			}
			fields["scope"] = _q["scope"];
			if (_q["state"] != null) fields["state"] = _q["state"];

			if (_q["response_mode"] != "form_post") Ctx.Response.Redirect(_q["redirect_uri"] + "#" + string.Join("&", fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value))));
			else await PageAsync("<form method=\"post\" action=\"" + Html(_q["redirect_uri"]) + "\">" + string.Concat(fields.Select(f => "<input type=\"hidden\" name=\"" + f.Key + "\" value=\"" + Html(f.Value) + "\" />"))
				+ "<noscript><button type=\"submit\">Continue</button></noscript></form><script>document.forms[0].submit();</script>");
		}

		string Token(string audience, int lifetime, IEnumerable<Claim> claims)
		{
			var now = DateTime.UtcNow;
			var key = new Tokens.SigningCredentials(new Tokens.X509SecurityKey(Options.SigningCertificate), Tokens.SecurityAlgorithms.RsaSha256);
			var iat = new Claim("iat", new DateTimeOffset(now).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64);
			return new Jwt.JwtSecurityTokenHandler().WriteToken(new Jwt.JwtSecurityToken(Options.IssuerUri, audience, claims.Append(iat), now, now.AddSeconds(lifetime), key));
		}

		object Resolve(Type type)
		{
			if (type == typeof(OwinEnvironmentService)) return new OwinEnvironmentService(Ctx.Environment);
			var f = Options.Factory;
			var reg = new Registration[] { f.UserService, f.ClientStore, f.ScopeStore, f.CorsPolicyService }.Concat(f.Registrations).FirstOrDefault(r => r?.DependencyType == type);
			var impl = reg?.Type ?? type;
			var made = reg?.InstanceObject ?? typeof(Microsoft.AspNet.Identity.Owin.OwinContextExtensions).GetMethod("Get").MakeGenericMethod(impl).Invoke(null, new object[] { Ctx });
			if (made != null) return made;
			var ctor = impl.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
			Made.Add(made = ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray()));
			return made;
		}

		static string Html(string text) => System.Net.WebUtility.HtmlEncode(text);

		Task ErrorAsync(string message) => PageAsync("<h1>Error</h1><p class=\"error\">" + Html(message) + "</p><p><a href=\"" + SiteRoot + "/\">Back to the site</a></p>");

		Task PageAsync(string body)
		{
			Ctx.Response.ContentType = "text/html; charset=utf-8";
			return Ctx.Response.WriteAsync("<!DOCTYPE html><html><body>" + body + "</body></html>");
		}
	}
}
