using System.Text;
using OtpNet;

namespace braneTra.Common
{
    /// <summary>Time-based one-time passwords from a shared secret (its UTF-8 bytes are the key).</summary>
    public static class HashedOneTimePassword
    {
        public static string GeneratePassword(string secret, long counter, int digits)
        {
            return new Hotp(Encoding.UTF8.GetBytes(secret ?? string.Empty), OtpHashMode.Sha1, digits).ComputeHOTP(counter);
        }
    }
}
