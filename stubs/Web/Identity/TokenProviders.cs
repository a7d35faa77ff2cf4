// Stand-in for Microsoft.AspNet.Identity.Core's token providers: IUserTokenProvider, TotpSecurityStampBasedTokenProvider (RFC 6238 over the security stamp), PhoneNumberTokenProvider and EmailTokenProvider.
using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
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

    /// <summary>
    /// Six-digit time-based codes (RFC 6238, HMAC-SHA1, 3-minute steps, ±2 steps accepted) keyed by
    /// the user's security stamp and bound to a modifier (purpose and user), so a code is void once
    /// the stamp changes.
    /// </summary>
    public class TotpSecurityStampBasedTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly TimeSpan TimeStep = TimeSpan.FromMinutes(3);

        public virtual async Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            var key = await manager.CreateSecurityTokenAsync(user.Id);
            var modifier = await GetUserModifierAsync(purpose, manager, user);
            return ComputeCode(key, CurrentTimeStep(), modifier).ToString("D6", CultureInfo.InvariantCulture);
        }

        public virtual async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var code)) return false;
            var key = await manager.CreateSecurityTokenAsync(user.Id);
            var modifier = await GetUserModifierAsync(purpose, manager, user);
            var step = CurrentTimeStep();
            for (int i = -2; i <= 2; i++)
            {
                if (ComputeCode(key, (ulong)((long)step + i), modifier) == code) return true;
            }
            return false;
        }

        public virtual Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user) => Task.CompletedTask;

        public virtual Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            return Task.FromResult(manager.SupportsUserSecurityStamp);
        }

        public virtual Task<string> GetUserModifierAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            return Task.FromResult("Totp:" + purpose + ":" + Convert.ToString(user.Id, CultureInfo.InvariantCulture));
        }

        private static ulong CurrentTimeStep() => (ulong)((DateTime.UtcNow - UnixEpoch).Ticks / TimeStep.Ticks);

        private static int ComputeCode(byte[] key, ulong timeStep, string modifier)
        {
            var counter = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((long)timeStep));
            var message = string.IsNullOrEmpty(modifier) ? counter : Concat(counter, Encoding.UTF8.GetBytes(modifier));
            using (var hmac = new HMACSHA1(key.Length == 0 ? new byte[1] : key))
            {
                var hash = hmac.ComputeHash(message);
                int offset = hash[hash.Length - 1] & 0x0F;
                int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
                return binary % 1000000;
            }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }
    }

    /// <summary>Sends the code by SMS (UserManager.SmsService) to the user's phone number.</summary>
    public class PhoneNumberTokenProvider<TUser, TKey> : TotpSecurityStampBasedTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private string _messageFormat;

        public string MessageFormat
        {
            get => _messageFormat ?? "Your security code is: {0}";
            set => _messageFormat = value;
        }

        public override async Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            var phone = await manager.GetPhoneNumberAsync(user.Id);
            return !string.IsNullOrWhiteSpace(phone) && await manager.IsPhoneNumberConfirmedAsync(user.Id);
        }

        public override async Task<string> GetUserModifierAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            return "PhoneNumber:" + purpose + ":" + await manager.GetPhoneNumberAsync(user.Id);
        }

        public override Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            return manager.SendSmsAsync(user.Id, string.Format(CultureInfo.CurrentCulture, MessageFormat, token));
        }
    }

    /// <summary>Sends the code by e-mail (UserManager.EmailService) to the user's address.</summary>
    public class EmailTokenProvider<TUser, TKey> : TotpSecurityStampBasedTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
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

        public override async Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            var email = await manager.GetEmailAsync(user.Id);
            return !string.IsNullOrWhiteSpace(email) && await manager.IsEmailConfirmedAsync(user.Id);
        }

        public override async Task<string> GetUserModifierAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            return "Email:" + purpose + ":" + await manager.GetEmailAsync(user.Id);
        }

        public override Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            return manager.SendEmailAsync(user.Id, Subject, string.Format(CultureInfo.CurrentCulture, BodyFormat, token));
        }
    }
}
