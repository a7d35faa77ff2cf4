// Stand-in for Microsoft.AspNet.Identity.EntityFramework: IdentityUser/Role/UserRole/UserLogin/UserClaim, IdentityDbContext (maps nothing itself) and UserStore over EF6 (user columns only).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>
    /// Entity classes give the Identity user, role, login and claim shapes, with their collections
    /// created by the constructors. UserStore reads fields from the entity passed in and writes
    /// them back only through UpdateAsync, which marks the whole entity Modified and saves when
    /// AutoSaveChanges is set; the Set methods change the object in memory alone. Lookups build
    /// their predicates as expressions, so the query runs in the database.
    /// </summary>
    public class IdentityUser<TKey, TLogin, TRole, TClaim> : IUser<TKey>
        where TLogin : IdentityUserLogin<TKey>
        where TRole : IdentityUserRole<TKey>
        where TClaim : IdentityUserClaim<TKey>
    {
        public IdentityUser()
        {
            Claims = new List<TClaim>();
            Roles = new List<TRole>();
            Logins = new List<TLogin>();
        }

        public virtual TKey Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual bool EmailConfirmed { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual string SecurityStamp { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual bool PhoneNumberConfirmed { get; set; }
        public virtual bool TwoFactorEnabled { get; set; }
        /// <summary>UTC; null when not locked out.</summary>
        public virtual DateTime? LockoutEndDateUtc { get; set; }
        public virtual bool LockoutEnabled { get; set; }
        public virtual int AccessFailedCount { get; set; }
        public virtual ICollection<TRole> Roles { get; private set; }
        public virtual ICollection<TClaim> Claims { get; private set; }
        public virtual ICollection<TLogin> Logins { get; private set; }
    }

    public class IdentityRole<TKey, TUserRole> : IRole<TKey> where TUserRole : IdentityUserRole<TKey>
    {
        public IdentityRole() { Users = new List<TUserRole>(); }
        public virtual TKey Id { get; set; }
        public virtual string Name { get; set; }
        public virtual ICollection<TUserRole> Users { get; private set; }
    }

    public class IdentityUserRole<TKey>
    {
        public virtual TKey UserId { get; set; }
        public virtual TKey RoleId { get; set; }
    }

    public class IdentityUserLogin<TKey>
    {
        public virtual string LoginProvider { get; set; }
        public virtual string ProviderKey { get; set; }
        public virtual TKey UserId { get; set; }
    }

    public class IdentityUserClaim<TKey>
    {
        public virtual int Id { get; set; }
        public virtual TKey UserId { get; set; }
        public virtual string ClaimType { get; set; }
        public virtual string ClaimValue { get; set; }
    }

    /// <summary>A DbContext with Users and Roles sets. Its OnModelCreating configures nothing: the derived context maps the tables.</summary>
    public class IdentityDbContext<TUser, TRole, TKey, TUserLogin, TUserRole, TUserClaim> : DbContext
        where TUser : IdentityUser<TKey, TUserLogin, TUserRole, TUserClaim>
        where TRole : IdentityRole<TKey, TUserRole>
        where TUserLogin : IdentityUserLogin<TKey>
        where TUserRole : IdentityUserRole<TKey>
        where TUserClaim : IdentityUserClaim<TKey>
    {
        public IdentityDbContext() : this("DefaultConnection") { }
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString) { }
        public IdentityDbContext(DbConnection existingConnection, bool contextOwnsConnection) : base(existingConnection, contextOwnsConnection) { }

        public virtual IDbSet<TUser> Users { get; set; }
        public virtual IDbSet<TRole> Roles { get; set; }
        /// <summary>
        /// Nothing here reads this flag; the library's context uses it in ValidateEntity to reject
        /// a duplicate email on save, besides checking user names for duplicates.
        /// </summary>
        public bool RequireUniqueEmail { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
        }
    }

    /// <summary>
    /// The user store over a DbContext. It reads and writes the user entity only: roles, claims and
    /// logins are not touched (the application's context does not map them).
    /// </summary>
    public class UserStore<TUser, TRole, TKey, TUserLogin, TUserRole, TUserClaim> :
        IUserStore<TUser, TKey>,
        IUserPasswordStore<TUser, TKey>,
        IUserSecurityStampStore<TUser, TKey>,
        IUserLockoutStore<TUser, TKey>,
        IUserTwoFactorStore<TUser, TKey>,
        IUserEmailStore<TUser, TKey>,
        IUserPhoneNumberStore<TUser, TKey>
        where TKey : IEquatable<TKey>
        where TUser : IdentityUser<TKey, TUserLogin, TUserRole, TUserClaim>
        where TRole : IdentityRole<TKey, TUserRole>
        where TUserLogin : IdentityUserLogin<TKey>, new()
        where TUserRole : IdentityUserRole<TKey>, new()
        where TUserClaim : IdentityUserClaim<TKey>, new()
    {
        private static readonly PropertyInfo IdProperty = FindProperty(typeof(TUser), "Id");
        private bool _disposed;

        public UserStore(DbContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            AutoSaveChanges = true;
        }

        public DbContext Context { get; private set; }
        /// <summary>Save after Update (default true).</summary>
        public bool AutoSaveChanges { get; set; }
        /// <summary>Dispose the context with the store (default false: the context belongs to the request).</summary>
        public bool DisposeContext { get; set; }
        public IQueryable<TUser> Users { get { ThrowIfDisposed(); return Context.Set<TUser>(); } }

        /// <summary>Marks the user Modified and saves; new entities added to its tracked navigation collections are inserted too.</summary>
        public virtual async Task UpdateAsync(TUser user)
        {
            ThrowIfDisposed();
            Context.Entry(user ?? throw new ArgumentNullException(nameof(user))).State = EntityState.Modified;
            await SaveChanges();
        }

        /// <summary>u => u.Id == userId, built as an expression (the id as a parameter) so that EF turns it into SQL.</summary>
        public virtual Task<TUser> FindByIdAsync(TKey userId)
        {
            ThrowIfDisposed();
            return Users.FirstOrDefaultAsync(IdEquals(userId));
        }

        private static Expression<Func<TUser, bool>> IdEquals(TKey userId)
        {
            var user = Expression.Parameter(typeof(TUser), "u");
            var value = Expression.Field(Expression.Constant(new KeyHolder { Value = userId }), nameof(KeyHolder.Value));
            return Expression.Lambda<Func<TUser, bool>>(Expression.Equal(Expression.Property(user, IdProperty), value), user);
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            ThrowIfDisposed();
            return Users.FirstOrDefaultAsync(u => u.UserName.ToUpper() == userName.ToUpper());
        }

        public virtual Task<string> GetSecurityStampAsync(TUser user) => Get(user, u => u.SecurityStamp);

        /// <summary>DateTimeOffset.MinValue (default) when there is no lockout end.</summary>
        public virtual Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user)
        {
            return Get(user, u => u.LockoutEndDateUtc.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(u.LockoutEndDateUtc.Value, DateTimeKind.Utc)) : default(DateTimeOffset));
        }

        public virtual Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd)
        {
            return Set(user, u => u.LockoutEndDateUtc = lockoutEnd == DateTimeOffset.MinValue ? (DateTime?)null : lockoutEnd.UtcDateTime);
        }

        public virtual Task<int> IncrementAccessFailedCountAsync(TUser user) => Get(user, u => ++u.AccessFailedCount);
        public virtual Task ResetAccessFailedCountAsync(TUser user) => Set(user, u => u.AccessFailedCount = 0);
        public virtual Task<int> GetAccessFailedCountAsync(TUser user) => Get(user, u => u.AccessFailedCount);
        public virtual Task<bool> GetLockoutEnabledAsync(TUser user) => Get(user, u => u.LockoutEnabled);

        public virtual Task<bool> GetTwoFactorEnabledAsync(TUser user) => Get(user, u => u.TwoFactorEnabled);

        public virtual Task<string> GetEmailAsync(TUser user) => Get(user, u => u.Email);
        public virtual Task<bool> GetEmailConfirmedAsync(TUser user) => Get(user, u => u.EmailConfirmed);

        public virtual Task<string> GetPhoneNumberAsync(TUser user) => Get(user, u => u.PhoneNumber);
        public virtual Task<bool> GetPhoneNumberConfirmedAsync(TUser user) => Get(user, u => u.PhoneNumberConfirmed);

        private Task<T> Get<T>(TUser user, Func<TUser, T> read)
        {
            ThrowIfDisposed();
            return Task.FromResult(read(user ?? throw new ArgumentNullException(nameof(user))));
        }

        private Task Set(TUser user, Action<TUser> write)
        {
            ThrowIfDisposed();
            write(user ?? throw new ArgumentNullException(nameof(user)));
            return Task.CompletedTask;
        }

        private async Task SaveChanges()
        {
            if (AutoSaveChanges) await Context.SaveChangesAsync();
        }

        /// <summary>The most derived public instance property of that name (a derived class may redeclare Id with "new").</summary>
        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null) return property;
            }
            throw new MissingMemberException(type.FullName, name);
        }

        private sealed class KeyHolder
        {
            public TKey Value;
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
            if (disposing && DisposeContext && Context != null) Context.Dispose();
            _disposed = true;
            Context = null;
        }
    }
}
