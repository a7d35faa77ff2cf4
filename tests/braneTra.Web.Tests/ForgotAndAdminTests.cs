/*
 * Drives the account pages that work without sign-in: forgot password, creating the first
 * administrator, the terms page and the old-path redirect. Each test makes fresh users through
 * Site.CreateUser. Site.Scalar changes rows to reach a state such as an entity with no credential,
 * an empty SMTP setting or no administrator. Forgot and Create post a form and return the body,
 * where success and error messages both appear.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace braneTra.Web.Tests
{
    /// <summary>Forgot password, create admin account, terms and old path.</summary>
    public class ForgotAndAdminTests
    {
        /// <summary>
        /// Posts the forgot form for company demo and returns the page text.
        /// </summary>
        static async Task<string> Forgot(Site site, string email) =>
            await (await site.PostForm("/Account/ForgotPassword?company=demo", "/Account/ForgotPassword?Company=demo", "Email", email)).Content.ReadAsStringAsync();

        [Fact]
        public async Task ForgottenPasswordIsMailed()
        {
            var name = Site.NewName("forgot");
            Site.CreateUser(name, "Secret-9");
            using (var site = new Site())
            {
                // From the login page of a visitor whose company is not known yet: the form offers the choice.
                var link = Regex.Match(await site.GetText("/Account/Login"), "href=\"(/Account/ForgotPassword[^\"]*)\"").Groups[1].Value;
                Assert.Contains("<option value=\"demo\"", await site.GetText(link));
                Assert.Contains("Your password has been sent to your email.", await (await site.PostForm(link, link, "Company", "demo", "Email", name + "@example.test")).Content.ReadAsStringAsync());
                string mail = null;
                // Mail is sent apart from the response, so this polls Site.LastMail every 250 ms
                // up to 40 times, about ten seconds. If nothing arrives, mail stays null and the
                // asserts below fail.
                for (int i = 0; i < 40 && mail == null; i++, await Task.Delay(250)) mail = Site.LastMail(name + "@example.test");
                Assert.Contains("User name: " + name, mail);
                // The mail carries the stored password itself.
                Assert.Contains("Password: Secret-9", mail);
            }
        }

        [Fact]
        public async Task ForgotPasswordChecksTheEmailAndEachSmtpSetting()
        {
            using (var site = new Site())
            {
                Assert.Contains("Invalid email address! There is no user associated with this email address!", await Forgot(site, "nobody@example.test"));
                // An entity without a credential has no password to send.
                var lone = Site.NewName("lone");
                // An active entity with only an email, so the address is found but has no
                // credential.
                Site.Scalar("INSERT INTO tblEMEntity (strName, strEmail, ysnActive) VALUES (@p0, @p1, 1)", lone, lone + "@example.test");
                Assert.Contains("Your password could not be sent.", await Forgot(site, lone + "@example.test"));
                var name = Site.NewName("smtp");
                Site.CreateUser(name, "Secret-1");
                // Each tuple gives the column, the SQL literal that empties it (0 for the port,
                // NULL for the rest) and the label expected in "<label> cannot be empty!".
                foreach (var (column, empty, message) in new[] { ("strSMTPHost", "NULL", "SMTP Host"), ("intSMTPPort", "0", "SMTP Port"), ("strSMTPUserName", "NULL", "SMTP Username"), ("strSMTPPassword", "NULL", "SMTP Password"), ("strSMTPFromEmail", "NULL", "SMTP From Email"), ("strSMTPFromName", "NULL", "SMTP From Name"), ("strSMTPSsl", "NULL", "SMTP SSL") })
                {
                    // Keeps the current value and restores it in finally, so a failed assert never
                    // leaves the setting empty. Only one setting is empty at a time, so each
                    // message is checked alone.
                    var old = Site.Scalar($"SELECT {column} FROM tblSMCompanyPreference");
                    Site.Scalar($"UPDATE tblSMCompanyPreference SET {column} = {empty}");
                    try { Assert.Contains(message + " cannot be empty!", await Forgot(site, name + "@example.test")); }
                    finally { Site.Scalar($"UPDATE tblSMCompanyPreference SET {column} = @p0", old); }
                }
            }
        }

        /// <summary>
        /// Posts the create-admin form with password Admin-1, which the test later signs in with.
        /// </summary>
        static async Task<string> Create(Site site, string company, string name, string email, string user) =>
            await (await site.PostForm("/Account/CreateAdminAccount?company=" + company, "/Account/CreateAdminAccount", "Company", company, "Name", name, "Email", email, "Username", user, "Password", "Admin-1")).Content.ReadAsStringAsync();

        [Fact]
        public async Task FirstAdminAccountIsCreatedAndSignsIn()
        {
            // Clears every admin flag so demo starts with no administrator.
            Site.Scalar("UPDATE tblSMUserSecurity SET ysnAdmin = 0");
            var taken = Site.NewName("taken");
            Site.CreateUser(taken, "Secret-1");
            var admin = Site.NewName("admin");
            using (var site = new Site())
            {
                Assert.Contains("has no administrator", await site.GetText("/Account/Login"));
                // GlobalConfigDB is refused because it has no i21 tables.
                Assert.Contains("Selected company has no i21 tables.", await Create(site, "GlobalConfigDB", "A", admin + "@example.test", admin));
                // The taken user's email and then its username must each be refused on their own.
                Assert.Contains("The email address is already in use", await Create(site, "demo", "A", taken + "@example.test", admin));
                Assert.Contains("The username is already in use", await Create(site, "demo", "A", admin + "@example.test", taken));
                // &#39; is the HTML-encoded apostrophe around the user name.
                Assert.Contains("Successfully created an administrator account with username of &#39;" + admin + "&#39;", await Create(site, "demo", "Admin Person", admin + "@example.test", admin));
                // A second attempt with a fresh email and username is refused because an
                // administrator now exists.
                Assert.Contains("An administrator account already exists in demo. Please contact &#39;" + admin + "&#39;", await Create(site, "demo", "B", "b" + admin + "@example.test", "b" + admin));
                Assert.DoesNotContain("has no administrator", await site.GetText("/Account/Login"));
                Assert.Equal(HttpStatusCode.Redirect, (await site.Login(admin, "Admin-1")).StatusCode);
            }
        }

        [Fact]
        public async Task TermsAndOldPathPagesAreServed()
        {
            using (var site = new Site())
            {
                Assert.Contains("Terms of use", await site.GetText("/Account/Terms?company=demo"));
                await site.SignInNewUser();
                // Without the trailing slash the address is redirected to the absolute slash form.
                Assert.Equal(Site.Url + "/Account/OldPath/", (await site.Get("/Account/OldPath")).Headers.Location.OriginalString);
                Assert.Contains("This address has moved.", await site.GetText("/Account/OldPath/"));
            }
        }
    }
}
