/*
 * Checks what a signed-in user meets at home: the registration and licence gate for demo, the
 * cases where that gate signs the user out, and the pages under Home, Fott and TestFramework. Each
 * case opens its own Site session and signs in a fresh user, and Site.Scalar changes that user's
 * rows to reach the case. Signed-out is shown the same way throughout: /Home/Fott answers with a
 * redirect instead of 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace braneTra.Web.Tests
{
    /// <summary>Home page gate, home extras, Fott and the test framework pages.</summary>
    public class HomeTests
    {
        [Fact]
        public async Task SignedInUserReachesTheLicenceGate()
        {
            using (var site = new Site())
            {
                await site.SignInNewUser();
                var page = await site.GetText("/");
                Assert.Contains("Company registration", page);
                // A fresh user in demo reaches registration, which also names the missing licence.
                Assert.Contains("Your DEMO company has no license!", page);
            }
            using (var site = new Site())
            {
                // A user without a default contact.
                var name = Site.NewName("nocontact");
                var id = Site.CreateUser(name, "Secret-1");
                // Deleting the entity-to-contact rows leaves the user with no default contact, and
                // the gate still shows registration.
                Site.Scalar("DELETE FROM tblEMEntityToContact WHERE intEntityId = @p0", id);
                await site.Login(name, "Secret-1");
                Assert.Contains("Company registration", await site.GetText("/"));
            }
        }

        [Fact]
        public async Task GateSignsOutDisabledUsersContactsWithoutPortalAndOtherCompanies()
        {
            using (var site = new Site())
            {
                var name = await site.SignInNewUser();
                // The user is disabled after sign-in, so the next home request is what notices it.
                // The Fott redirect then shows the session was dropped.
                Site.Scalar("UPDATE tblSMUserSecurity SET ysnDisabled = 1 WHERE strUserName = @p0", name);
                Assert.Contains("This user is disabled. Please contact admin for support.", await site.GetText("/"));
                Assert.Equal(HttpStatusCode.Redirect, (await site.Get("/Home/Fott")).StatusCode);
            }
            using (var site = new Site())
            {
                var name = Site.NewName("contact");
                var id = Site.CreateUser(name, "Secret-1");
                // With no security row the user is a contact without portal access.
                Site.Scalar("DELETE FROM tblSMUserSecurity WHERE intEntityId = @p0", id);
                await site.Login(name, "Secret-1");
                Assert.Contains("This user has no portal access. Please contact admin for support.", await site.GetText("/"));
            }
            using (var site = new Site())
            {
                await site.SignInNewUser();
                // Asking for another company redirects to that company's login page and ends the
                // demo session.
                var other = await site.Get("/?Company=other");
                Assert.Equal("/Account/Login?Company=other", other.Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.Redirect, (await site.Get("/Home/Fott")).StatusCode);
            }
            using (var site = new Site())
            {
                // The signed-in name no longer has a credential row.
                var name = await site.SignInNewUser();
                // Renames the credential so the signed-in name has no row, after which every
                // listed page redirects to login. The ?. operator makes a non-redirect answer fail
                // the assert instead of throwing.
                Site.Scalar("UPDATE tblEMEntityCredential SET strUserName = @p1 WHERE strUserName = @p0", name, name + "-renamed");
                foreach (var path in new[] { "/", "/Home/Fott", "/Home/SetupTwoFactor" })
                    Assert.Equal("/Account/Login", (await site.Get(path)).Headers.Location?.OriginalString);
            }
        }

        [Fact]
        public async Task IndexWithoutTrailingSlashIsRedirected()
        {
            using (var site = new Site())
            {
                await site.SignInNewUser();
                // Redirected to the absolute address with a trailing slash.
                Assert.Equal(Site.Url + "/Home/Index/", (await site.Get("/Home/Index")).Headers.Location.OriginalString);
            }
        }

        [Fact]
        public async Task HomeExtrasServeTheSignedInUser()
        {
            using (var site = new Site())
            {
                var name = await site.SignInNewUser();
                // The setup page shows the user name followed by a closing bracket.
                Assert.Contains(name + ")", await site.GetText("/Home/SetupTwoFactor"));
                var fott = await site.GetText("/Home/Fott");
                // The user JSON must carry the user name and a non-empty token, which
                // PlatformTests also reads.
                Assert.Matches("window.user = \\{.*\"strUserName\":\"" + name + "\".*\"token\":\"[^\"]+\"", fott);
                Assert.Contains("window.ocr = {", fott);
                // Even with an outside address in state, both actions redirect only to the root.
                Assert.Equal("/", (await site.Get("/Home/AuthenticateHubSpot?code=c&state=" + Uri.EscapeDataString("http://elsewhere.test/back"))).Headers.Location.OriginalString);
                Assert.Equal("/", (await site.Get("/Home/AuthorizeHubSpot")).Headers.Location.OriginalString);
            }
        }

        [Fact]
        public async Task ChangingCompanyLocationStoresItAndGoesHome()
        {
            using (var site = new Site())
            {
                await site.SignInNewUser();
                foreach (var location in new[] { "3", "4" })
                {
                    // Posts location 3 and then 4 for entity 2 in demo. Each post redirects home
                    // with the three values in the query.
                    var answer = await site.Client.PostAsync("/Home/ChangeCompanyLocation", new FormUrlEncodedContent(new Dictionary<string, string>
                        { ["EntityId"] = "2", ["Company"] = "demo", ["CompanyLocation"] = location }));
                    Assert.Equal("/?EntityId=2&Company=demo&CompanyLocation=" + location, answer.Headers.Location.OriginalString);
                }
                // The i21_ cookie holds URL-encoded JSON. A single entry with location 4 shows the
                // second post replaced the first for the same entity and company instead of adding
                // one.
                var cookie = site.Cookies.GetCookies(new Uri(Site.Url))["i21_"].Value;
                var stored = JObject.Parse(WebUtility.UrlDecode(cookie))["CurrentCompanyLocations"];
                Assert.Equal("[{\"EntityId\":2,\"Company\":\"demo\",\"CompanyLocation\":4}]", stored.ToString(Formatting.None));
                // Home with those values redirects once more, and following it reaches
                // registration.
                var home = await site.Get("/?EntityId=2&Company=demo&CompanyLocation=4");
                Assert.Contains("Company registration", await site.GetText(home.Headers.Location.OriginalString));
            }
        }

        [Fact]
        public async Task FottPageIsServed()
        {
            using (var site = new Site())
            {
                await site.SignInNewUser();
                // /Fott is redirected to its slash form before the page is served.
                Assert.Equal(Site.Url + "/Fott/", (await site.Get("/Fott")).Headers.Location.OriginalString);
                Assert.Contains("<h2>Fott</h2>", await site.GetText("/Fott/"));
            }
        }

        [Fact]
        public async Task TestFrameworkPagesCarryTheUser()
        {
            using (var site = new Site())
            {
                var name = await site.SignInNewUser();
                // The page embeds braneTra.Info, which includes the user's name.
                Assert.Contains("braneTra.Info = {", await site.GetText("/TestFramework/"));
                Assert.Contains("\"strUserName\":\"" + name + "\"", await site.GetText("/TestFramework/"));
                Assert.Contains("<title>System Manager UI tests</title>", await site.GetText("/TestFramework/Automation?module=SystemManager"));
            }
        }
    }
}
