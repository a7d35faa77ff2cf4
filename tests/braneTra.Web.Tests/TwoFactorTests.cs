/*
 * Tests two-factor sign-in against a running site. User prepares an account with two-factor turned
 * on, and each test signs in with the password, lands on /Account/VerifyCode and posts that form
 * through Verify. Codes come from the mail the site writes, the credential row, the SMS gateway or
 * a TOTP computed from the stored secret. Results are checked through redirects, page text and
 * database rows.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace braneTra.Web.Tests
{
    /// <summary>Two-factor sign-in: send, verify, resend and remember the code.</summary>
    public class TwoFactorTests
    {
        /// <summary>
        /// Creates a user with password Secret-1 and an optional policy id. It then turns
        /// two-factor on with the given medium and the secret "secret-" + name, and sets the mobile
        /// number the SMS test expects at the gateway.
        /// </summary>
        static string User(string medium, out int id, int? policy = null)
        {
            var name = Site.NewName("tfa");
            id = Site.CreateUser(name, "Secret-1", policy);
            Site.Scalar("UPDATE tblEMEntityCredential SET ysnTFAEnabled = 1, strTFACodeNotifMedium = @p1, strTFASecretKey = @p2 WHERE intEntityId = @p0", id, medium, "secret-" + name);
            Site.Scalar("UPDATE tblEMEntity SET strMobileLookup = '15550100' WHERE intEntityId = @p0", id);
            return name;
        }

        static async Task<string> StartAndReadMail(Site site, string name)
        {
            var login = await site.Login(name, "Secret-1");
            Assert.StartsWith("/Account/VerifyCode?Provider=Email%20Code", login.Headers.Location.OriginalString);
            Assert.Contains("Enter the code sent by Email Code", await site.GetText(login.Headers.Location.OriginalString));
            return Regex.Match(Site.LastMail(name + "@example.test") ?? "", "verification code is (\\d{6})").Groups[1].Value;
        }

        /// <summary>
        /// Posts the VerifyCode form with RememberMe false and company demo. EscapeDataString turns
        /// "Email Code" into Email%20Code in the query string, and submit picks the button:
        /// "Verify" or "Resend Code".
        /// </summary>
        static Task<HttpResponseMessage> Verify(Site site, string provider, string code, string submit = "Verify", bool remember = false) =>
            site.PostForm("/Account/VerifyCode?Provider=" + Uri.EscapeDataString(provider) + "&RememberMe=false&Company=demo", "/Account/VerifyCode",
                "Provider", provider, "Code", code, "submit", submit, "RememberMe", "false", "RememberBrowser", remember ? "true" : "false", "Company", "demo");

        [Fact]
        public async Task EmailedCodeSignsIn()
        {
            var name = User("Email", out var id);
            using (var site = new Site())
            {
                var code = await StartAndReadMail(site, name);
                Assert.Matches("^\\d{6}$", code);
                var verified = await Verify(site, "Email Code", code);
                Assert.Equal(HttpStatusCode.Redirect, verified.StatusCode);
                Assert.Contains("Your DEMO company has no license!", await site.GetText("/"));
            }
        }

        [Fact]
        public async Task TextedCodeReachesTheGateway()
        {
            var name = User("SMS", out var id);
            using (var site = new Site())
            {
                var login = await site.Login(name, "Secret-1");
                Assert.StartsWith("/Account/VerifyCode?Provider=Phone%20Code", login.Headers.Location.OriginalString);
                await site.GetText(login.Headers.Location.OriginalString);
                // No mail carries the SMS code, so it is read from strTFACurrentCode after the
                // VerifyCode page has been fetched.
                var code = Site.Scalar("SELECT strTFACurrentCode FROM tblEMEntityCredential WHERE intEntityId = @p0", id).ToString();
                using (var gateway = new HttpClient())
                    Assert.Contains("15550100\",\"From\":\"\",\"Body\":\"Your i21 verification code is " + code + "\"", await gateway.GetStringAsync("http://127.0.0.1:8091/sms"));
                Assert.Equal(HttpStatusCode.Redirect, (await Verify(site, "Phone Code", code)).StatusCode);
            }
        }

        [Fact]
        public async Task WrongCodesCountAndLockOut()
        {
            // The policy locks after 2 failures for 30. The first wrong code gives "Invalid code."
            // and a count of 1, the second brings it to 2, and the third is answered "Locked out."
            var name = User("Email", out var id, AccountTests.Policy("intLockUserAccountAfter, intLockUserAccountDuration", 2, 30));
            using (var site = new Site())
            {
                await StartAndReadMail(site, name);
                Assert.Contains("Invalid code.", await (await Verify(site, "Email Code", "000000")).Content.ReadAsStringAsync());
                Assert.Equal("1", Site.Scalar("SELECT intAccessFailedCount FROM tblEMEntityCredential WHERE intEntityId = @p0", id).ToString());
                await Verify(site, "Email Code", "000000");
                Assert.Contains("Locked out.", await (await Verify(site, "Email Code", "000000")).Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task ResendMailsTheStoredCodeAgain()
        {
            var name = User("Email", out var id);
            using (var site = new Site())
            {
                var code = await StartAndReadMail(site, name);
                // Deletes this user's earlier mails from .data/mail/new, so the code asserted
                // below can only come from the resent mail.
                System.IO.Directory.GetFiles(System.IO.Path.Combine(Site.Root, ".data", "mail", "new")).Where(f => System.IO.File.ReadAllText(f).Contains(name)).ToList().ForEach(System.IO.File.Delete);
                // Resend posts an empty code, and the new mail must repeat the code already
                // stored.
                await Verify(site, "Email Code", "", "Resend Code");
                Assert.Contains("verification code is " + code, Site.LastMail(name + "@example.test"));
            }
        }

        [Fact]
        public async Task RememberedBrowserSkipsTheCodeNextTime()
        {
            var name = User("Email", out var id);
            using (var site = new Site())
            {
                var code = await StartAndReadMail(site, name);
                Assert.Equal(HttpStatusCode.Redirect, (await Verify(site, "Email Code", code, remember: true)).StatusCode);
                // Remembering the browser stores one tblSMTrustedComputer row. After LogOff, the
                // next password login redirects straight to "/" with no VerifyCode step.
                Assert.Equal("1", Site.Scalar("SELECT COUNT(*) FROM tblSMTrustedComputer WHERE intEntityId = @p0", id).ToString());
                await site.Get("/Account/LogOff");
                Assert.Equal("/", (await site.Login(name, "Secret-1")).Headers.Location.OriginalString);
            }
        }

        [Fact]
        public async Task AuthenticatorCodeFromTheSecretValidates()
        {
            var name = User("Email", out var id);
            using (var site = new Site())
            {
                await StartAndReadMail(site, name);
                // OtpNet's Totp, with its default 30-second step and six digits, runs over the
                // UTF-8 bytes of the secret User stored. The Google Authenticator provider accepts
                // the code even though the chosen medium is Email.
                var code = new OtpNet.Totp(Encoding.UTF8.GetBytes("secret-" + name)).ComputeTotp(DateTime.UtcNow);
                Assert.Equal(HttpStatusCode.Redirect, (await Verify(site, "Google Authenticator", code)).StatusCode);
            }
        }
    }
}
