// Stand-in for Google.Authenticator (GoogleAuthenticator package): PIN validation handed on to Otp.NET's TOTP (UTF-8 bytes of the secret as key, 30 s steps, 6 digits, one step of drift either way).
using System;
using System.Linq;
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient)
        {
            if (string.IsNullOrEmpty(accountSecretKey) || string.IsNullOrWhiteSpace(twoFactorCodeFromClient)) return false;
            var code = twoFactorCodeFromClient.Trim().Replace(" ", "");
            if (code.Length != 6 || !code.All(char.IsDigit)) return false;
            var totp = new Totp(Encoding.UTF8.GetBytes(accountSecretKey), step: 30, mode: OtpHashMode.Sha1, totpSize: 6);
            return totp.VerifyTotp(code, out _, new VerificationWindow(previous: 1, future: 1));
        }
    }
}
