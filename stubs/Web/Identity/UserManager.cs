// Stand-in for Microsoft.AspNet.Identity.Core's UserManager<TUser, TKey>: user, password, security-stamp, lockout, e-mail, phone and two-factor operations over an IUserStore.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class UserManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private readonly Dictionary<string, IUserTokenProvider<TUser, TKey>> _factors = new Dictionary<string, IUserTokenProvider<TUser, TKey>>();
        private bool _disposed;

        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            // The library's constructor also sets a default user validator, password validator and
            // password hasher. Only the claims identity factory is set here, so UserValidator
            // stays null and UpdateAsync saves without validation unless one is assigned.
            ClaimsIdentityFactory = new ClaimsIdentityFactory<TUser, TKey>();
            DefaultAccountLockoutTimeSpan = TimeSpan.Zero;
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }

        public IIdentityValidator<TUser> UserValidator { get; set; }
        public PasswordValidator PasswordValidator { get; set; }

        public IClaimsIdentityFactory<TUser, TKey> ClaimsIdentityFactory { get; set; }

        public IIdentityMessageService EmailService { get; set; }
        public IIdentityMessageService SmsService { get; set; }
        /// <summary>
        /// This property is typed to the concrete DataProtectorTokenProvider here, whereas the
        /// library accepts any IUserTokenProvider.
        /// </summary>
        public Owin.DataProtectorTokenProvider<TUser, TKey> UserTokenProvider { get; set; }
        public bool UserLockoutEnabledByDefault { get; set; }
        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }
        public TimeSpan DefaultAccountLockoutTimeSpan { get; set; }
        public IDictionary<string, IUserTokenProvider<TUser, TKey>> TwoFactorProviders => _factors;

        public virtual bool SupportsUserSecurityStamp { get { ThrowIfDisposed(); return Store is IUserSecurityStampStore<TUser, TKey>; } }
        /// <summary>
        /// These two are fixed at false here, whereas the library checks whether Store implements
        /// the role or claim store interface.
        /// </summary>
        public virtual bool SupportsUserRole => false;
        public virtual bool SupportsUserClaim => false;
        public virtual bool SupportsUserEmail { get { ThrowIfDisposed(); return Store is IUserEmailStore<TUser, TKey>; } }
        public virtual bool SupportsUserPhoneNumber { get { ThrowIfDisposed(); return Store is IUserPhoneNumberStore<TUser, TKey>; } }

        // ---- users

        public virtual Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            return ClaimsIdentityFactory.CreateAsync(this, user, authenticationType);
        }

        /// <summary>Runs the UserValidator, then saves the user through the store.</summary>
        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            var result = await ValidateUser(user);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual Task<TUser> FindByIdAsync(TKey userId) { ThrowIfDisposed(); return Store.FindByIdAsync(userId); }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            ThrowIfDisposed();
            return Store.FindByNameAsync(userName ?? throw new ArgumentNullException(nameof(userName)));
        }

        // ---- passwords

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            ThrowIfDisposed();
            return user != null && await VerifyPasswordAsync(GetStore<IUserPasswordStore<TUser, TKey>>(), user, password);
        }

        // Passwords are checked and changed by the subclass (it has the encryption); there is no hasher here.
        protected virtual Task<bool> VerifyPasswordAsync(IUserPasswordStore<TUser, TKey> store, TUser user, string password) => throw new NotSupportedException();

        /// <summary>
        /// This always throws unless a subclass overrides it, whereas the library verifies the
        /// current password and stores a new hash.
        /// </summary>
        public virtual Task<IdentityResult> ChangePasswordAsync(TKey userId, string currentPassword, string newPassword) => throw new NotSupportedException();

        // ---- security stamp

        public virtual async Task<string> GetSecurityStampAsync(TKey userId)
        {
            return await GetStore<IUserSecurityStampStore<TUser, TKey>>().GetSecurityStampAsync(await FindUser(userId));
        }

        // ---- roles and claims (an EF UserStore here keeps neither: see UserStore)

        public virtual Task<IList<string>> GetRolesAsync(TKey userId) => Task.FromResult<IList<string>>(new List<string>());

        /// <summary>
        /// Like GetRolesAsync above, this always returns an empty list here. The library reads
        /// roles and claims from a role or claim store and throws NotSupportedException when Store
        /// lacks one.
        /// </summary>
        public virtual Task<IList<Claim>> GetClaimsAsync(TKey userId) => Task.FromResult<IList<Claim>>(new List<Claim>());

        // ---- e-mail and phone

        public virtual async Task<string> GetEmailAsync(TKey userId) => await GetStore<IUserEmailStore<TUser, TKey>>().GetEmailAsync(await FindUser(userId));

        public virtual async Task<bool> IsEmailConfirmedAsync(TKey userId) => await GetStore<IUserEmailStore<TUser, TKey>>().GetEmailConfirmedAsync(await FindUser(userId));

        public virtual async Task<string> GetPhoneNumberAsync(TKey userId) => await GetStore<IUserPhoneNumberStore<TUser, TKey>>().GetPhoneNumberAsync(await FindUser(userId));

        public virtual async Task<bool> IsPhoneNumberConfirmedAsync(TKey userId) => await GetStore<IUserPhoneNumberStore<TUser, TKey>>().GetPhoneNumberConfirmedAsync(await FindUser(userId));

        public virtual async Task SendEmailAsync(TKey userId, string subject, string body)
        {
            ThrowIfDisposed();
            if (EmailService != null)
                await EmailService.SendAsync(new IdentityMessage { Destination = await GetEmailAsync(userId), Subject = subject, Body = body });
        }

        public virtual async Task SendSmsAsync(TKey userId, string message)
        {
            ThrowIfDisposed();
            if (SmsService != null)
                await SmsService.SendAsync(new IdentityMessage { Destination = await GetPhoneNumberAsync(userId), Body = message });
        }

        // ---- two-factor

        public virtual void RegisterTwoFactorProvider(string twoFactorProvider, IUserTokenProvider<TUser, TKey> provider)
        {
            ThrowIfDisposed();
            _factors[twoFactorProvider ?? throw new ArgumentNullException(nameof(twoFactorProvider))] = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public virtual async Task<bool> GetTwoFactorEnabledAsync(TKey userId) => await GetStore<IUserTwoFactorStore<TUser, TKey>>().GetTwoFactorEnabledAsync(await FindUser(userId));

        /// <summary>The names of the registered providers that can serve this user.</summary>
        public virtual async Task<IList<string>> GetValidTwoFactorProvidersAsync(TKey userId)
        {
            var user = await FindUser(userId);
            var results = new List<string>();
            foreach (var factor in _factors)
            {
                if (await factor.Value.IsValidProviderForUserAsync(this, user)) results.Add(factor.Key);
            }
            return results;
        }

        public virtual async Task<string> GenerateTwoFactorTokenAsync(TKey userId, string twoFactorProvider)
        {
            var user = await FindUser(userId);
            return await GetFactor(twoFactorProvider).GenerateAsync(twoFactorProvider, this, user);
        }

        public virtual async Task<bool> VerifyTwoFactorTokenAsync(TKey userId, string twoFactorProvider, string token)
        {
            var user = await FindUser(userId);
            return await GetFactor(twoFactorProvider).ValidateAsync(twoFactorProvider, token, this, user);
        }

        public virtual async Task<IdentityResult> NotifyTwoFactorTokenAsync(TKey userId, string twoFactorProvider, string token)
        {
            var user = await FindUser(userId);
            await GetFactor(twoFactorProvider).NotifyAsync(token, this, user);
            return IdentityResult.Success;
        }

        private IUserTokenProvider<TUser, TKey> GetFactor(string twoFactorProvider)
        {
            ThrowIfDisposed();
            if (twoFactorProvider == null || !_factors.TryGetValue(twoFactorProvider, out var provider))
                throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "No IUserTwoFactorProvider for '{0}' is registered.", twoFactorProvider));
            return provider;
        }

        // ---- lockout

        public virtual async Task<bool> IsLockedOutAsync(TKey userId)
        {
            var store = GetStore<IUserLockoutStore<TUser, TKey>>();
            var user = await FindUser(userId);
            if (!await store.GetLockoutEnabledAsync(user)) return false;
            return await store.GetLockoutEndDateAsync(user) >= DateTimeOffset.UtcNow;
        }

        public virtual async Task<DateTimeOffset> GetLockoutEndDateAsync(TKey userId) => await GetStore<IUserLockoutStore<TUser, TKey>>().GetLockoutEndDateAsync(await FindUser(userId));

        /// <summary>Counts a failed attempt; at MaxFailedAccessAttemptsBeforeLockout the user is locked for DefaultAccountLockoutTimeSpan.</summary>
        public virtual async Task<IdentityResult> AccessFailedAsync(TKey userId)
        {
            var store = GetStore<IUserLockoutStore<TUser, TKey>>();
            var user = await FindUser(userId);
            var count = await store.IncrementAccessFailedCountAsync(user);
            if (count >= MaxFailedAccessAttemptsBeforeLockout)
            {
                await store.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.Add(DefaultAccountLockoutTimeSpan));
                await store.ResetAccessFailedCountAsync(user);
            }
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> ResetAccessFailedCountAsync(TKey userId)
        {
            var store = GetStore<IUserLockoutStore<TUser, TKey>>();
            var user = await FindUser(userId);
            if (await store.GetAccessFailedCountAsync(user) == 0) return IdentityResult.Success;
            await store.ResetAccessFailedCountAsync(user);
            return await UpdateAsync(user);
        }

        // ---- helpers

        private async Task<IdentityResult> ValidateUser(TUser user)
        {
            return UserValidator == null ? IdentityResult.Success : await UserValidator.ValidateAsync(user);
        }

        private async Task<TUser> FindUser(TKey userId)
        {
            return await FindByIdAsync(userId)
                ?? throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "UserId not found: {0}.", userId));
        }

        private TStore GetStore<TStore>() where TStore : class
        {
            ThrowIfDisposed();
            return Store as TStore ?? throw new NotSupportedException("Store does not implement " + typeof(TStore).Name + ".");
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed) Store.Dispose();
            _disposed = true;
        }
    }
}
