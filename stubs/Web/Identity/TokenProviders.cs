// Stand-in for Microsoft.AspNet.Identity.Core's token providers: IUserTokenProvider, PhoneNumberTokenProvider and EmailTokenProvider (these send the codes; the site's providers make and check them).
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user);
        Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user);
        Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user);
        Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user);
    }

    /// <summary>Sends the code by SMS (UserManager.SmsService) to the user's phone number.</summary>
    public abstract class PhoneNumberTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private string _messageFormat;

        public string MessageFormat
        {
            get => _messageFormat ?? "Your security code is: {0}";
            set => _messageFormat = value;
        }

        /// <summary>
        /// The library's PhoneNumberTokenProvider and EmailTokenProvider are concrete classes that
        /// generate and check time-based codes from the user's security stamp. Here GenerateAsync,
        /// ValidateAsync and IsValidProviderForUserAsync are abstract in both classes, so a
        /// subclass must supply them.
        /// </summary>
        public abstract Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user);
        public abstract Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user);
        public abstract Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user);

        public virtual Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            return manager.SendSmsAsync(user.Id, string.Format(CultureInfo.CurrentCulture, MessageFormat, token));
        }
    }

    /// <summary>Sends the code by e-mail (UserManager.EmailService) to the user's address.</summary>
    public abstract class EmailTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private string _subject, _bodyFormat;

        public string Subject
        {
            get => _subject ?? string.Empty;
            set => _subject = value;
        }

        public string BodyFormat
        {
            get => _bodyFormat ?? "{0}";
            set => _bodyFormat = value;
        }

        public abstract Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user);
        public abstract Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user);
        public abstract Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user);

        public virtual Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            return manager.SendEmailAsync(user.Id, Subject, string.Format(CultureInfo.CurrentCulture, BodyFormat, token));
        }
    }
}
