// Stand-in for Microsoft.AspNet.Identity.Core: IUser, store interfaces, IdentityResult, messages, validators, ClaimsIdentityFactory, DefaultAuthenticationTypes and IdentityExtensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Declares a reduced set of the Identity contracts: the store interfaces keep fewer members
    /// than the library's (IUserStore has no create or delete, and IUserPasswordStore has none at
    /// all), while IdentityResult, the claims factory and the extensions build results and claims
    /// directly.
    /// </summary>
    public interface IUser<out TKey> { TKey Id { get; } string UserName { get; set; } }
    public interface IRole<out TKey> { TKey Id { get; } string Name { get; set; } }

    public interface IUserStore<TUser, in TKey> : IDisposable where TUser : class, IUser<TKey>
    {
        Task UpdateAsync(TUser user);
        Task<TUser> FindByIdAsync(TKey userId);
        Task<TUser> FindByNameAsync(string userName);
    }

    public interface IUserPasswordStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey> { }

    public interface IUserSecurityStampStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<string> GetSecurityStampAsync(TUser user);
    }

    public interface IUserLockoutStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user);
        Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd);
        Task<int> IncrementAccessFailedCountAsync(TUser user);
        Task ResetAccessFailedCountAsync(TUser user);
        Task<int> GetAccessFailedCountAsync(TUser user);
        Task<bool> GetLockoutEnabledAsync(TUser user);
    }

    public interface IUserTwoFactorStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<bool> GetTwoFactorEnabledAsync(TUser user);
    }

    public interface IUserEmailStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<string> GetEmailAsync(TUser user);
        Task<bool> GetEmailConfirmedAsync(TUser user);
    }

    public interface IUserPhoneNumberStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<string> GetPhoneNumberAsync(TUser user);
        Task<bool> GetPhoneNumberConfirmedAsync(TUser user);
    }

    public class IdentityResult
    {
        public IdentityResult(params string[] errors) : this((IEnumerable<string>)errors) { }
        public IdentityResult(IEnumerable<string> errors) { Errors = errors?.Any() == true ? errors.ToList() : new List<string> { "An unknown failure has occurred." }; }
        protected IdentityResult(bool success) { Succeeded = success; Errors = new string[0]; }

        public bool Succeeded { get; }
        public IEnumerable<string> Errors { get; }
        public static IdentityResult Success { get; } = new IdentityResult(true);
        public static IdentityResult Failed(params string[] errors) => new IdentityResult(errors);
    }

    public class IdentityMessage
    {
        public virtual string Destination { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Body { get; set; }
    }

    public interface IIdentityMessageService { Task SendAsync(IdentityMessage message); }
    public interface IIdentityValidator<in T> { Task<IdentityResult> ValidateAsync(T item); }

    /// <summary>The user name settings; the subclass checks the user (run by UpdateAsync).</summary>
    public abstract class UserValidator<TUser, TKey> : IIdentityValidator<TUser> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// The manager is dropped; in ASP.NET Identity, UserValidator is concrete and itself checks
        /// the user name characters and, when RequireUniqueEmail is set, the email.
        /// </summary>
        public UserValidator(UserManager<TUser, TKey> manager) { }

        public bool AllowOnlyAlphanumericUserNames { get; set; } = true;
        public bool RequireUniqueEmail { get; set; }

        public abstract Task<IdentityResult> ValidateAsync(TUser item);
    }

    /// <summary>The password rules the site sets; the site checks new passwords itself.</summary>
    public class PasswordValidator
    {
        public int RequiredLength { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
    }

    public interface IClaimsIdentityFactory<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType);
    }

    /// <summary>The sign-in identity: user id, user name, identity provider and security stamp.</summary>
    public class ClaimsIdentityFactory<TUser, TKey> : IClaimsIdentityFactory<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public string RoleClaimType { get; set; } = ClaimsIdentity.DefaultRoleClaimType;
        public string UserNameClaimType { get; set; } = ClaimsIdentity.DefaultNameClaimType;
        public string UserIdClaimType { get; set; } = ClaimTypes.NameIdentifier;
        public string SecurityStampClaimType { get; set; } = "AspNet.Identity.SecurityStamp";

        /// <summary>
        /// Unlike the library's factory, this one adds no role claims or stored user claims and
        /// checks no argument for null; the security stamp is the only value read through the
        /// manager.
        /// </summary>
        public virtual async Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType)
        {
            var id = new ClaimsIdentity(authenticationType, UserNameClaimType, RoleClaimType);
            id.AddClaim(new Claim(UserIdClaimType, ConvertIdToString(user.Id), ClaimValueTypes.String));
            id.AddClaim(new Claim(UserNameClaimType, user.UserName ?? "", ClaimValueTypes.String));
            id.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", ClaimValueTypes.String));
            if (manager.SupportsUserSecurityStamp) id.AddClaim(new Claim(SecurityStampClaimType, await manager.GetSecurityStampAsync(user.Id) ?? ""));
            return id;
        }

        public virtual string ConvertIdToString(TKey key) => Convert.ToString(key, CultureInfo.InvariantCulture);
    }

    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
        public const string ExternalCookie = "ExternalCookie";
        public const string TwoFactorCookie = "TwoFactorCookie";
        public const string TwoFactorRememberBrowserCookie = "TwoFactorRememberBrowser";
    }

    public static class IdentityExtensions
    {
        public static string GetUserId(this IIdentity identity) => (identity as ClaimsIdentity)?.FindFirstValue(ClaimTypes.NameIdentifier);

        public static T GetUserId<T>(this IIdentity identity) where T : IConvertible
        {
            var id = identity.GetUserId();
            return id == null ? default(T) : (T)Convert.ChangeType(id, typeof(T), CultureInfo.InvariantCulture);
        }

        public static string FindFirstValue(this ClaimsIdentity identity, string claimType) => identity.FindFirst(claimType)?.Value;
    }
}
