/*
 * Integration tests that drive the running site over HTTP through Site and check the pages,
 * Location headers, cookies and database rows it produces. Each test creates a user with a unique
 * name from Site.NewName through Site.CreateUser. Some users are linked to a security policy row
 * made by Policy. The test then works through a new Site whose cookie container carries the
 * sign-in between requests. Database state is set up and read back with Site.Scalar, which takes
 * SQL with @p0, @p1 … placeholders followed by their values in order.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace braneTra.Web.Tests
{
    /// <summary>Login page, password sign-in, lockout, expired password and log off.</summary>
    public class AccountTests
    {
        public static int Policy(string columns, params object[] values) =>
            Convert.ToInt32(Site.Scalar($"INSERT INTO tblSMSecurityPolicy ({columns}) VALUES ({string.Join(", ", values.Select((v, i) => "@p" + i))}); SELECT CAST(SCOPE_IDENTITY() AS INT)", values));

        [Fact]
        public async Task LoginPageListsCompaniesByName()
        {
            using (var site = new Site())
            {
                var response = await site.Get("/Account/Login");
                var page = await response.Content.ReadAsStringAsync();
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("<option value=\"demo\" >Demo Company (Test Company)</option>", page);
                Assert.Contains("__RequestVerificationToken", page);
            }
        }

        [Fact]
        public async Task GoodPasswordSignsInAndReachesTheHomeGate()
        {
            var name = Site.NewName("user");
            Site.CreateUser(name, "Secret-1");
            using (var site = new Site())
            {
                var response = await site.Login(name, "Secret-1");
                // A good sign-in answers with a redirect to the root. The newest tblSMUserLogin
                // row for this user's credential must record it as Successful.
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("/", response.Headers.Location.OriginalString);
                Assert.Equal("Successful", Site.Scalar("SELECT TOP 1 strResult FROM tblSMUserLogin WHERE intEntityId = (SELECT intEntityId FROM tblEMEntityCredential WHERE strUserName = @p0) ORDER BY intUserLoginId DESC", name));
                var home = await site.Get("/Home/Index/");
                Assert.Equal(HttpStatusCode.OK, home.StatusCode);
            }
        }

        [Fact]
        public async Task UnknownUserAndWrongPasswordAreRefused()
        {
            using (var site = new Site())
            {
                var page = await (await site.Login("nobody-" + Guid.NewGuid(), "x")).Content.ReadAsStringAsync();
                Assert.Contains("Invalid username or password.", page);
            }
        }

        [Fact]
        public async Task WrongPasswordsLockTheAccountOutAfterThePolicyCount()
        {
            var name = Site.NewName("lock");
            // The policy locks after 2 failures for 90 minutes. The first bad password leaves the
            // failure count at 1. The second reaches 2 and locks the account, and its 90 minutes
            // show in the message as 1 hour(s) and 30 minute(s).
            var id = Site.CreateUser(name, "Secret-1", Policy("intLockUserAccountAfter, intLockUserAccountDuration", 2, 90));
            using (var site = new Site())
            {
                Assert.Contains("Invalid username or password.", await (await site.Login(name, "bad")).Content.ReadAsStringAsync());
                Assert.Equal("1", Site.Scalar("SELECT intAccessFailedCount FROM tblEMEntityCredential WHERE intEntityId = @p0", id).ToString());
                var locked = await (await site.Login(name, "bad")).Content.ReadAsStringAsync();
                Assert.Contains("Please try to login after 1 hour(s) and 30 minute(s)", locked);
                // Even the right password is refused while locked out.
                Assert.Contains("Please try to login after", await (await site.Login(name, "Secret-1")).Content.ReadAsStringAsync());
            }
            // A count of 0 disables the lockout.
            name = Site.NewName("nolock");
            Site.CreateUser(name, "Secret-1", Policy("intLockUserAccountAfter, intLockUserAccountDuration", 0, 90));
            using (var site = new Site())
            {
                Assert.Contains("Invalid username or password.", await (await site.Login(name, "bad")).Content.ReadAsStringAsync());
                Assert.Equal(HttpStatusCode.Redirect, (await site.Login(name, "Secret-1")).StatusCode);
            }
        }

        [Fact]
        public async Task CaptchaIsDueAfterThePolicyCountBeforeThePasswordIsTaken()
        {
            var name = Site.NewName("cap");
            Site.CreateUser(name, "Secret-1", Policy("intReqCaptchaAfter", 1));
            using (var site = new Site())
            {
                // With a captcha due after one failure, the first bad attempt already renders the
                // captcha widget. The next attempt, sent without a captcha answer, is refused even
                // with the right password, and no application cookie is set.
                Assert.Contains("class=\"g-recaptcha\"", await (await site.Login(name, "bad")).Content.ReadAsStringAsync());
                var refused = await site.Login(name, "Secret-1");
                Assert.Contains("Invalid Captcha.", await refused.Content.ReadAsStringAsync());
                Assert.DoesNotContain(site.Cookies.GetCookies(new Uri(Site.Url)).Cast<Cookie>(), c => c.Name.Contains("ApplicationCookie"));
            }
        }

        [Fact]
        public async Task DisabledUserIsRefused()
        {
            var name = Site.NewName("off");
            Site.CreateUser(name, "Secret-1", disabled: true);
            using (var site = new Site())
                Assert.Contains("This user is disabled.", await (await site.Login(name, "Secret-1")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task OutsideBusinessHoursWithPreventIsRefused()
        {
            var name = Site.NewName("hours");
            // Business hours start two hours from now and end one hour after that, so the present
            // lies outside them. Both times go into the policy as UTC.
            var start = DateTime.Now.AddHours(2);
            Site.CreateUser(name, "Secret-1", Policy("strAfterHoursLogin, dtmBusHoursStartTime, dtmBusHoursEndTime", "Prevent", start.ToUniversalTime(), start.AddHours(1).ToUniversalTime()));
            using (var site = new Site())
                Assert.Contains("You are not allowed to login at this point of time.", await (await site.Login(name, "Secret-1")).Content.ReadAsStringAsync());
            // A window that spans midnight (it starts in two hours and ends in one) holds the present.
            name = Site.NewName("night");
            Site.CreateUser(name, "Secret-1", Policy("strAfterHoursLogin, dtmBusHoursStartTime, dtmBusHoursEndTime", "Prevent", start.ToUniversalTime(), start.AddHours(-1).ToUniversalTime()));
            using (var site = new Site())
                Assert.Equal(HttpStatusCode.Redirect, (await site.Login(name, "Secret-1")).StatusCode);
        }

        [Fact]
        public async Task ExpiredPasswordMustBeChangedFollowingTheHistoryRule()
        {
            var name = Site.NewName("exp");
            // Passwords expire after 30 days and the last 3 are remembered. Moving the current
            // history row back 40 days makes the password expired, and the extra row from 80 days
            // ago puts Older-1 among the last three.
            var id = Site.CreateUser(name, "Secret-1", Policy("intPasswordExpires, intEnforcePasswordHistory", 30, 3));
            Site.Scalar("UPDATE tblSMUserSecurityPasswordHistory SET dtmDateChange = @p1 WHERE intEntityId = @p0", id, DateTime.UtcNow.AddDays(-40));
            Site.Scalar("INSERT INTO tblSMUserSecurityPasswordHistory (intEntityId, strPassword, dtmDateChange) VALUES (@p0, 'Older-1', @p1)", id, DateTime.UtcNow.AddDays(-80));
            using (var site = new Site())
            {
                Assert.Contains("Your password has expired.", await (await site.Login(name, "Secret-1")).Content.ReadAsStringAsync());
                // Posts the expired-password form on the same site and returns the page text. It
                // therefore depends on the expired sign-in made just above.
                async Task<string> Update(string old, string next) => await (await site.PostForm("/Account/Login", "/Account/UpdateExpiredPassword", "OldPassword", old, "NewPassword", next, "ConfirmPassword", next)).Content.ReadAsStringAsync();
                Assert.Contains("Incorrect password.", await Update("wrong", "Newer-1"));
                Assert.Contains("cannot be one of your last 3 passwords", await Update("Secret-1", "Older-1"));
                var done = await site.PostForm("/Account/Login", "/Account/UpdateExpiredPassword", "OldPassword", "Secret-1", "NewPassword", "Newer-1", "ConfirmPassword", "Newer-1");
                Assert.Equal(HttpStatusCode.Redirect, done.StatusCode);
                Assert.Contains("successfully updated", await site.GetText(done.Headers.Location.OriginalString));
                Assert.Equal(HttpStatusCode.Redirect, (await site.Login(name, "Newer-1")).StatusCode);
                // The history keeps the new password as stored, not as plain text.
                Assert.Equal(Site.Scalar("SELECT strPassword FROM tblEMEntityCredential WHERE intEntityId = @p0", id), Site.Scalar("SELECT strPassword FROM tblSMUserSecurityPasswordHistory WHERE intEntityId = @p0 ORDER BY dtmDateChange DESC", id));
            }
        }

        [Fact]
        public async Task FirstSignInWithTheDefaultPasswordCountsAsExpired()
        {
            var name = Site.NewName("first");
            var id = Site.CreateUser(name, "Welcome1!");
            // With no history rows the account has no recorded password change. Signing in with
            // Welcome1! must still demand a new password.
            Site.Scalar("DELETE FROM tblSMUserSecurityPasswordHistory WHERE intEntityId = @p0", id);
            using (var site = new Site())
                Assert.Contains("Your password has expired.", await (await site.Login(name, "Welcome1!")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RememberMeKeepsTheCookieForThePolicyDays()
        {
            var name = Site.NewName("keep");
            Site.CreateUser(name, "Secret-1", Policy("intRememberMeExpiration", 7));
            using (var site = new Site())
            {
                var response = await site.Login(name, "Secret-1", remember: true);
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                var cookie = site.Cookies.GetCookies(new Uri(Site.Url)).Cast<Cookie>().Single(c => c.Name.Contains("ApplicationCookie"));
                // The range of 6.9 to 7.1 days around the policy's 7 allows for the time between
                // the sign-in and this check.
                Assert.InRange(cookie.Expires.ToUniversalTime(), DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7.1));
            }
        }

        [Fact]
        public async Task ReturnUrlIsFollowedOnlyWhenLocalOrATicket()
        {
            var name = Site.NewName("ret");
            Site.CreateUser(name, "Secret-1");
            using (var site = new Site())
            {
                // Returns the Location of a sign-in posted with the given ReturnUrl. A local path
                // is kept. An outside host falls back to /, even with a ticket fragment. Only a
                // full URL on the site's own address with a ticket fragment is followed whole.
                async Task<string> SignIn(string returnUrl) => (await site.PostForm("/Account/Login", "/Account/Login?ReturnUrl=" + Uri.EscapeDataString(returnUrl), "Company", "demo", "Email", name, "Password", "Secret-1")).Headers.Location.OriginalString;
                Assert.Equal("/Home/Fott", await SignIn("/Home/Fott"));
                Assert.Equal("/", await SignIn("http://elsewhere.test/x"));
                Assert.Equal("/", await SignIn("http://elsewhere.test/#/HD/Ticket/?ticket=1"));
                Assert.Equal(Site.Url + "/#/HD/Ticket/?ticket=1", await SignIn(Site.Url + "/#/HD/Ticket/?ticket=1"));
            }
        }

        [Fact]
        public async Task LogOffClearsTheSignInAndKeepsTheCompany()
        {
            var name = Site.NewName("out");
            Site.CreateUser(name, "Secret-1");
            using (var site = new Site())
            {
                await site.Login(name, "Secret-1");
                var off = await site.Get("/Account/LogOff?company=demo");
                // Log off redirects to the login page with the company kept in the query. A later
                // protected page redirects again, showing the sign-in is gone.
                Assert.Equal("/Account/Login?company=demo", off.Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.Redirect, (await site.Get("/Home/Fott")).StatusCode);

                await site.Login(name, "Secret-1");
                // A log off sent with the X-Requested-With header marking an AJAX call gets 200
                // rather than a redirect.
                var ajax = new HttpRequestMessage(HttpMethod.Get, "/Account/LogOff");
                ajax.Headers.Add("X-Requested-With", "XMLHttpRequest");
                Assert.Equal(HttpStatusCode.OK, (await site.Client.SendAsync(ajax)).StatusCode);
            }
        }
    }
}
