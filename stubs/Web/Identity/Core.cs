// Stand-in for Microsoft.AspNet.Identity.Core: IUser, store interfaces, IdentityResult, messages, validators, password hasher, ClaimsIdentityFactory, DefaultAuthenticationTypes and IdentityExtensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser<out TKey> { TKey Id { get; } string UserName { get; set; } }
    public interface IRole<out TKey> { TKey Id { get; } string Name { get; set; } }

    public interface IUserStore<TUser, in TKey> : IDisposable where TUser : class, IUser<TKey>
    {
        Task CreateAsync(TUser user);
        Task UpdateAsync(TUser user);
        Task DeleteAsync(TUser user);
        Task<TUser> FindByIdAsync(TKey userId);
        Task<TUser> FindByNameAsync(string userName);
    }

    public interface IUserPasswordStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetPasswordHashAsync(TUser user, string passwordHash);
        Task<string> GetPasswordHashAsync(TUser user);
        Task<bool> HasPasswordAsync(TUser user);
    }

    public interface IUserSecurityStampStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetSecurityStampAsync(TUser user, string stamp);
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
        Task SetLockoutEnabledAsync(TUser user, bool enabled);
    }

    public interface IUserTwoFactorStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetTwoFactorEnabledAsync(TUser user, bool enabled);
        Task<bool> GetTwoFactorEnabledAsync(TUser user);
    }

    public interface IUserEmailStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetEmailAsync(TUser user, string email);
        Task<string> GetEmailAsync(TUser user);
        Task<bool> GetEmailConfirmedAsync(TUser user);
        Task SetEmailConfirmedAsync(TUser user, bool confirmed);
        Task<TUser> FindByEmailAsync(string email);
    }

    public interface IUserPhoneNumberStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetPhoneNumberAsync(TUser user, string phoneNumber);
        Task<string> GetPhoneNumberAsync(TUser user);
        Task<bool> GetPhoneNumberConfirmedAsync(TUser user);
        Task SetPhoneNumberConfirmedAsync(TUser user, bool confirmed);
    }

    public interface IUserRoleStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<IList<string>> GetRolesAsync(TUser user);
    }

    public interface IUserClaimStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<IList<Claim>> GetClaimsAsync(TUser user);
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

    /// <summary>User name checks (format, uniqueness) and, with RequireUniqueEmail, e-mail uniqueness; run by UpdateAsync.</summary>
    public class UserValidator<TUser, TKey> : IIdentityValidator<TUser> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private readonly UserManager<TUser, TKey> _manager;
        public UserValidator(UserManager<TUser, TKey> manager) { _manager = manager; }

        public bool AllowOnlyAlphanumericUserNames { get; set; } = true;
        public bool RequireUniqueEmail { get; set; }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item.UserName))
                errors.Add("Name cannot be null or empty.");
            else if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(item.UserName, @"^[A-Za-z0-9@_\.]+$"))
                errors.Add(string.Format(CultureInfo.CurrentCulture, "User name {0} is invalid, can only contain letters or digits.", item.UserName));
            else if (IsOther(await _manager.FindByNameAsync(item.UserName), item))
                errors.Add(string.Format(CultureInfo.CurrentCulture, "Name {0} is already taken.", item.UserName));
            if (RequireUniqueEmail && _manager.Store is IUserEmailStore<TUser, TKey> emails)
            {
                var email = await emails.GetEmailAsync(item);
                if (string.IsNullOrWhiteSpace(email)) errors.Add("Email cannot be null or empty.");
                else if (IsOther(await emails.FindByEmailAsync(email), item)) errors.Add(string.Format(CultureInfo.CurrentCulture, "Email '{0}' is already taken.", email));
            }
            return errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed(errors.ToArray());
        }

        private static bool IsOther(TUser owner, TUser item) => owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, item.Id);
    }

    public class PasswordValidator : IIdentityValidator<string>
    {
        public int RequiredLength { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }

        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            var errors = new List<string>();
            item = item ?? "";
            if (string.IsNullOrWhiteSpace(item) || item.Length < RequiredLength) errors.Add(string.Format(CultureInfo.CurrentCulture, "Passwords must be at least {0} characters.", RequiredLength));
            if (RequireNonLetterOrDigit && item.All(char.IsLetterOrDigit)) errors.Add("Passwords must have at least one non letter or digit character.");
            if (RequireDigit && !item.Any(char.IsDigit)) errors.Add("Passwords must have at least one digit ('0'-'9').");
            if (RequireLowercase && !item.Any(char.IsLower)) errors.Add("Passwords must have at least one lowercase ('a'-'z').");
            if (RequireUppercase && !item.Any(char.IsUpper)) errors.Add("Passwords must have at least one uppercase ('A'-'Z').");
            return Task.FromResult(errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed(string.Join(" ", errors)));
        }
    }

    public enum PasswordVerificationResult { Failed, Success, SuccessRehashNeeded }

    public interface IPasswordHasher
    {
        string HashPassword(string password);
        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    /// <summary>PBKDF2 (HMAC-SHA1, 1000 rounds): base64 of a 0 byte, 16-byte salt and 32-byte subkey.</summary>
    public class PasswordHasher : IPasswordHasher
    {
        public virtual string HashPassword(string password)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, 16, 1000)) return Convert.ToBase64String(new byte[] { 0 }.Concat(kdf.Salt).Concat(kdf.GetBytes(32)).ToArray());
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(hashedPassword ?? ""); } catch (FormatException) { return PasswordVerificationResult.Failed; }
            if (bytes.Length != 49 || bytes[0] != 0 || providedPassword == null) return PasswordVerificationResult.Failed;
            using (var kdf = new Rfc2898DeriveBytes(providedPassword, bytes.Skip(1).Take(16).ToArray(), 1000))
            {
                var diff = kdf.GetBytes(32).Select((b, i) => b ^ bytes[17 + i]).Aggregate(0, (a, b) => a | b);
                return diff == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
            }
        }
    }

    public interface IClaimsIdentityFactory<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType);
    }

    /// <summary>The sign-in identity: user id, user name, identity provider, security stamp, roles and stored claims.</summary>
    public class ClaimsIdentityFactory<TUser, TKey> : IClaimsIdentityFactory<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public string RoleClaimType { get; set; } = ClaimsIdentity.DefaultRoleClaimType;
        public string UserNameClaimType { get; set; } = ClaimsIdentity.DefaultNameClaimType;
        public string UserIdClaimType { get; set; } = ClaimTypes.NameIdentifier;
        public string SecurityStampClaimType { get; set; } = "AspNet.Identity.SecurityStamp";

        public virtual async Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType)
        {
            var id = new ClaimsIdentity(authenticationType, UserNameClaimType, RoleClaimType);
            id.AddClaim(new Claim(UserIdClaimType, ConvertIdToString(user.Id), ClaimValueTypes.String));
            id.AddClaim(new Claim(UserNameClaimType, user.UserName ?? "", ClaimValueTypes.String));
            id.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", ClaimValueTypes.String));
            if (manager.SupportsUserSecurityStamp) id.AddClaim(new Claim(SecurityStampClaimType, await manager.GetSecurityStampAsync(user.Id) ?? ""));
            if (manager.SupportsUserRole) id.AddClaims((await manager.GetRolesAsync(user.Id)).Select(r => new Claim(RoleClaimType, r, ClaimValueTypes.String)));
            if (manager.SupportsUserClaim) id.AddClaims(await manager.GetClaimsAsync(user.Id));
            return id;
        }

        public virtual string ConvertIdToString(TKey key) => Convert.ToString(key, CultureInfo.InvariantCulture);
    }

    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
        public const string ExternalCookie = "ExternalCookie";
        public const string ExternalBearer = "ExternalBearer";
        public const string TwoFactorCookie = "TwoFactorCookie";
        public const string TwoFactorRememberBrowserCookie = "TwoFactorRememberBrowser";
    }

    public static class IdentityExtensions
    {
        public static string GetUserName(this IIdentity identity) => identity is ClaimsIdentity ci ? ci.FindFirstValue(ci.NameClaimType) : identity?.Name;
        public static string GetUserId(this IIdentity identity) => (identity as ClaimsIdentity)?.FindFirstValue(ClaimTypes.NameIdentifier);

        public static T GetUserId<T>(this IIdentity identity) where T : IConvertible
        {
            var id = identity.GetUserId();
            return id == null ? default(T) : (T)Convert.ChangeType(id, typeof(T), CultureInfo.InvariantCulture);
        }

        public static string FindFirstValue(this ClaimsIdentity identity, string claimType) => identity.FindFirst(claimType)?.Value;
    }
}
