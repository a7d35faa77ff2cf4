// Stand-in for IdentityServer3's models, services, in-memory stores and service factory, and IdentityServer3.AspNetIdentity's AspNetIdentityUserService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using Microsoft.AspNet.Identity;

namespace IdentityServer3.Core
{
	public static class Constants
	{
		public const string ExternalAuthenticationType = "idsrv.external", PartialSignInAuthenticationType = "idsrv.partial";
		public static class ClaimTypes
		{
			public const string Subject = "sub", Name = "name", PreferredUserName = "preferred_username", Email = "email", EmailVerified = "email_verified",
				PhoneNumber = "phone_number", PhoneNumberVerified = "phone_number_verified", Role = "role";
		}
	}
}

namespace IdentityServer3.Core.Models
{
	public enum Flows { AuthorizationCode, Implicit, Hybrid }
	public enum ScopeType { Identity, Resource }

	public class Client
	{
		public bool Enabled = true, RequireConsent = true;
		public string ClientId, ClientName;
		public Flows Flow;
		public int AccessTokenLifetime = 3600, IdentityTokenLifetime = 300;
		public List<string> AllowedScopes = new List<string>(), RedirectUris = new List<string>(), PostLogoutRedirectUris = new List<string>();
	}

	public class ScopeClaim
	{
		public ScopeClaim(string name) { Name = name; }
		public string Name;
	}

	public class Scope
	{
		public bool Enabled = true;
		public string Name, DisplayName, Description;
		public ScopeType Type;
		public List<ScopeClaim> Claims = new List<ScopeClaim>();
	}

	public static class StandardScopes
	{
		/// <summary>
		/// The profile scope here lists only some profile claims, so middle_name, profile, website,
		/// gender, birthdate and zoneinfo are never requested through it, unlike the library's
		/// profile scope, which includes them.
		/// </summary>
		public static IEnumerable<Scope> All => new[] { "openid sub", "profile name family_name given_name nickname preferred_username picture locale updated_at", "email email email_verified", "phone phone_number phone_number_verified", "address address" }
			.Select(s => s.Split(' ')).Select(s => new Scope { Name = s[0], Type = ScopeType.Identity, Claims = s.Skip(1).Select(c => new ScopeClaim(c)).ToList() });
	}

	public class SignInMessage { public string ClientId, IdP, LoginHint; }
	public class ExternalIdentity { public string Provider, ProviderId; public IEnumerable<Claim> Claims; }
	public class PreAuthenticationContext { public SignInMessage SignInMessage; public AuthenticateResult AuthenticateResult; }
	public class ExternalAuthenticationContext { public ExternalIdentity ExternalIdentity; public SignInMessage SignInMessage; public AuthenticateResult AuthenticateResult; }
	public class ProfileDataRequestContext { public ClaimsPrincipal Subject; public IEnumerable<string> RequestedClaimTypes; public IEnumerable<Claim> IssuedClaims; }

	public class AuthenticateResult
	{
		public AuthenticateResult(string errorMessage) { ErrorMessage = errorMessage; }

		public AuthenticateResult(string subject, string name, IEnumerable<Claim> claims = null, string identityProvider = "idsrv", string authenticationMethod = null)
		{
			// Here a null name falls back to the subject, and a null authenticationMethod always
			// becomes password. The library throws on a blank subject or name, and for any
			// provider other than idsrv it defaults the method to external.
			var id = new ClaimsIdentity(new[] { new Claim("sub", subject), new Claim("name", name ?? subject), new Claim("amr", authenticationMethod ?? "password"),
				new Claim("idp", identityProvider), new Claim("auth_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64) }, "idsrv", "name", "role");
			id.AddClaims((claims ?? new Claim[0]).Where(c => !id.HasClaim(o => o.Type == c.Type)));
			User = new ClaimsPrincipal(id);
		}

		public AuthenticateResult(string redirectPath, string subject, string name, IEnumerable<Claim> claims = null, string identityProvider = "idsrv", string authenticationMethod = null)
			: this(subject, name, claims, identityProvider, authenticationMethod) { PartialSignInRedirectPath = redirectPath; }

		public string ErrorMessage { get; }
		public ClaimsPrincipal User { get; }
		public string PartialSignInRedirectPath { get; }
		public bool IsError => ErrorMessage != null;
		public bool IsPartialSignIn => PartialSignInRedirectPath != null;
	}
}

namespace IdentityServer3.Core.Services
{
	public interface IUserService
	{
		Task PreAuthenticateAsync(PreAuthenticationContext context);
		Task AuthenticateExternalAsync(ExternalAuthenticationContext context);
		Task GetProfileDataAsync(ProfileDataRequestContext context);
	}

	public interface IClientStore { Task<Client> FindClientByIdAsync(string clientId); }
	public interface IScopeStore { Task<IEnumerable<Scope>> FindScopesAsync(IEnumerable<string> scopeNames); }
	public interface ICorsPolicyService { }

	public class OwinEnvironmentService
	{
		public OwinEnvironmentService(IDictionary<string, object> environment) { Environment = environment; }
		public IDictionary<string, object> Environment { get; }
	}

	namespace Default
	{
		public class DefaultCorsPolicyService : ICorsPolicyService
		{
			public bool AllowAll;
		}
	}

	namespace InMemory
	{
		public class InMemoryClientStore : IClientStore
		{
			readonly Client[] _clients;
			public InMemoryClientStore(IEnumerable<Client> clients) { _clients = clients.ToArray(); }
			public Task<Client> FindClientByIdAsync(string clientId) => Task.FromResult(_clients.FirstOrDefault(c => c.ClientId == clientId && c.Enabled));
		}

		public class InMemoryScopeStore : IScopeStore
		{
			readonly Scope[] _scopes;
			public InMemoryScopeStore(IEnumerable<Scope> scopes) { _scopes = scopes.ToArray(); }
			public Task<IEnumerable<Scope>> FindScopesAsync(IEnumerable<string> names) => Task.FromResult(_scopes.Where(s => s.Enabled && names.Contains(s.Name)));
		}

		public class InMemoryUser { public string Subject, Username, Password; public IEnumerable<Claim> Claims; }
	}
}

namespace IdentityServer3.AspNetIdentity
{
	public class AspNetIdentityUserService<TUser, TKey> : IUserService where TUser : class, IUser<TKey>, new() where TKey : IEquatable<TKey>
	{
		protected readonly UserManager<TUser, TKey> userManager;
		public AspNetIdentityUserService(UserManager<TUser, TKey> userManager) { this.userManager = userManager; }

		public virtual Task PreAuthenticateAsync(PreAuthenticationContext ctx) => Task.CompletedTask;

		/// <summary>
		/// This always takes the new-account path, which gives an error result here. The library
		/// first looks the login up in the user store and, if no account is linked, creates one.
		/// </summary>
		public virtual async Task AuthenticateExternalAsync(ExternalAuthenticationContext ctx) =>
			ctx.AuthenticateResult = await ProcessNewExternalAccountAsync(ctx.ExternalIdentity.Provider, ctx.ExternalIdentity.ProviderId, ctx.ExternalIdentity.Claims);

		public virtual async Task GetProfileDataAsync(ProfileDataRequestContext ctx) =>
			ctx.IssuedClaims = (await GetClaimsFromAccount(await userManager.FindByIdAsync(ConvertSubjectToKey(ctx.Subject.FindFirst("sub").Value)))).Where(c => ctx.RequestedClaimTypes.Contains(c.Type)).ToList();

		protected virtual Task<AuthenticateResult> ProcessNewExternalAccountAsync(string provider, string providerId, IEnumerable<Claim> claims) => Task.FromResult(new AuthenticateResult("No account is linked to this external identity."));

		protected virtual async Task<AuthenticateResult> ProcessExistingExternalAccountAsync(TKey userID, string provider, string providerId, IEnumerable<Claim> claims) =>
			new AuthenticateResult(userID.ToString(), await GetDisplayNameForAccountAsync(userID), null, provider, "external");

		protected virtual Task<IEnumerable<Claim>> GetClaimsForAuthenticateResult(TUser user) => Task.FromResult(Enumerable.Empty<Claim>());
		protected virtual async Task<string> GetDisplayNameForAccountAsync(TKey userID) => (await userManager.FindByIdAsync(userID))?.UserName;
		/// <summary>
		/// Only sub and preferred_username are returned here. The library also adds e-mail, phone,
		/// role and stored user claims when the store supports them.
		/// </summary>
		protected virtual Task<IEnumerable<Claim>> GetClaimsFromAccount(TUser user) => Task.FromResult<IEnumerable<Claim>>(new[] { new Claim("sub", user.Id.ToString()), new Claim("preferred_username", user.UserName) });
		protected virtual TKey ConvertSubjectToKey(string subject) => (TKey)Convert.ChangeType(subject, typeof(TKey));
	}
}

namespace IdentityServer3.Core.Configuration
{
	public class Registration
	{
		internal Registration(Type dependencyType, Type type, object instance) { DependencyType = dependencyType; Type = type; InstanceObject = instance; }
		internal readonly Type DependencyType, Type;
		internal readonly object InstanceObject;
	}

	public class Registration<T> : Registration where T : class
	{
		public Registration(T instance) : base(typeof(T), null, instance) { }
		public Registration() : base(typeof(T), typeof(T), null) { }
		internal Registration(Type type) : base(typeof(T), type, null) { }
	}

	public class Registration<T, TImpl> : Registration<T> where T : class where TImpl : T
	{
		public Registration() : base(typeof(TImpl)) { }
	}

	public class IdentityServerServiceFactory
	{
		public Registration<IUserService> UserService;
		public Registration<IClientStore> ClientStore;
		public Registration<IScopeStore> ScopeStore;
		public Registration<ICorsPolicyService> CorsPolicyService;
		internal readonly List<Registration> Registrations = new List<Registration>();
		public void Register<T>(Registration<T> registration) where T : class => Registrations.Add(registration);
	}

	public class AuthenticationOptions
	{
		public Action<Owin.IAppBuilder, string> IdentityProviders;
	}

	public class IdentityServerOptions
	{
		public string IssuerUri;
		public System.Security.Cryptography.X509Certificates.X509Certificate2 SigningCertificate;
		public IdentityServerServiceFactory Factory;
		public AuthenticationOptions AuthenticationOptions;
	}
}
