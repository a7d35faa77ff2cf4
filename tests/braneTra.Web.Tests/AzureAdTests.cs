/*
 * Exercises external sign-in end to end against a running site. The AzureAdEnabled fixture turns
 * the AzureADEnabled key in Web.config on before the AzureAdTests run and turns it off again on
 * Dispose, and each time it polls the login page until the change shows. Tests post the first
 * login step with idp=AzureAD and follow the redirect to the embedded server's authorize endpoint.
 * From there they either post back the auto-post form the server returns or forge a signed
 * id_token and post it straight to SignInCallback. A user is linked by writing an @contoso.test
 * name into strAzureADUserName, and SignedIn probes /Home/Fott to tell whether a sign-in cookie
 * was issued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace braneTra.Web.Tests
{
    /// <summary>AzureADEnabled=true in src/Web.config while the class runs (the site restarts on each change).</summary>
    public class AzureAdEnabled : IDisposable
    {
        /// <summary>
        /// Both the constructor and Dispose rewrite this one file.
        /// </summary>
        static readonly string Config = Site.Root + "/src/Web.config";
        /// <summary>
        /// Field initializers run before the constructor body, so this reads the file before any
        /// change and forces the key to false. The $1 group keeps the key= prefix, so value="true"
        /// becomes value="false". Dispose writes this text back, so the run ends with the key off
        /// even if it started on, and any other edit made to Web.config meanwhile is overwritten.
        /// </summary>
        readonly string _off = Regex.Replace(File.ReadAllText(Config), "(key=\"AzureADEnabled\" value=\")true\"", "$1false\"");

        public AzureAdEnabled()
        {
            // The enabled text is derived from _off, not reread, so the two writes differ only in
            // that value. If the restart or the wait fails, Dispose restores the off text before
            // rethrowing, because a constructor that throws leaves no instance to dispose.
            try { Site.Restart(() => File.WriteAllText(Config, _off.Replace("key=\"AzureADEnabled\" value=\"false\"", "key=\"AzureADEnabled\" value=\"true\""))); WaitFor(true); }
            catch { Dispose(); throw; }
        }

        public void Dispose() { Site.Restart(() => File.WriteAllText(Config, _off)); WaitFor(false); }

        /// <summary>
        /// Polls once a second for up to 90 seconds with a fresh Site each time. Exceptions while
        /// the site restarts count as "not yet".
        /// </summary>
        static void WaitFor(bool ad)
        {
            for (var end = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < end; Thread.Sleep(1000))
                try
                {
                    using (var site = new Site())
                    {
                        var page = site.GetText("/Account/Login").Result;
                        // A page counts only when it carries the antiforgery field, so an error or
                        // half-started page is never taken for the disabled state. The AzureAD
                        // button must be present exactly when ad is true.
                        if (page.Contains("__RequestVerificationToken") && page.Contains("value=\"AzureAD\"") == ad) return;
                    }
                }
                catch (Exception) { } // restarting
            // Reached only when no poll matched within the 90 seconds.
            throw new TimeoutException("AzureADEnabled=" + ad + " not in effect");
        }
    }

    /// <summary>Azure AD sign-in through the embedded OpenID Connect server.</summary>
    public class AzureAdTests : IClassFixture<AzureAdEnabled>
    {
        /// <summary>
        /// Posts the first login step for company demo with idp=AzureAD. The email here is the
        /// plain user name. For a linked user the answer is a redirect to the authorize endpoint,
        /// otherwise it is the password step.
        /// </summary>
        static Task<HttpResponseMessage> Step1(Site site, string email) =>
            site.PostForm("/Account/Login", "/Account/Login", "idp", "AzureAD", "Company", "demo", "Email", email);

        // A user whose Azure AD account is name@contoso.test.
        static string Linked(int? policy = null)
        {
            var name = Site.NewName("aad");
            var id = Site.CreateUser(name, "Secret-1", policy);
            Site.Scalar("UPDATE tblEMEntityCredential SET strAzureADUserName = @p1 WHERE intEntityId = @p0", id, name + "@contoso.test");
            return name;
        }

        /// <summary>
        /// Keeps requesting Location while the status is 3xx and returns the first non-redirect
        /// body; (int)302 / 100 is 3, (int)200 / 100 is 2.
        /// </summary>
        static async Task<string> Follow(Site site, HttpResponseMessage r)
        {
            while ((int)r.StatusCode / 100 == 3) r = await site.Get(r.Headers.Location.OriginalString);
            return await r.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Takes the first key=value after ? or &amp; and unescapes it, so state=ab%2Fc gives ab/c.
        /// The key goes into the pattern unescaped.
        /// </summary>
        static string Query(string url, string key) => Uri.UnescapeDataString(Regex.Match(url, "[?&]" + key + "=([^&]*)").Groups[1].Value);

        /// <summary>
        /// /Home/Fott answers 200 only to a signed-in session; other tests show it redirecting
        /// otherwise.
        /// </summary>
        static async Task<bool> SignedIn(Site site) => (await site.Get("/Home/Fott")).StatusCode == HttpStatusCode.OK;

        [Fact]
        public async Task LinkedUserSignsInThroughTheServerAndLandsOnHome()
        {
            var name = Linked();
            using (var site = new Site())
            {
                var step1 = await Step1(site, name);
                var authorize = step1.Headers.Location.OriginalString;
                // The authorize URL must be on the site's own host under /identityserver, for
                // client i21.mvc.
                Assert.StartsWith(Site.Url + "/identityserver/connect/authorize?client_id=i21.mvc", authorize);
                Assert.Equal(name + "@contoso.test", Query(authorize, "login_hint"));
                var page = await Follow(site, step1);
                // After the redirects the server returns an auto-post form. Its HTML-decoded
                // action must be the site root, which is where the site takes the response.
                var action = WebUtility.HtmlDecode(Regex.Match(page, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value);
                Assert.Equal(Site.Url + "/", action);
                // Collects every name/value pair on the page, entity-decoded, so the server's
                // values are posted back unchanged.
                var fields = Regex.Matches(page, "name=\"([^\"]+)\" value=\"([^\"]*)\"").Cast<Match>()
                    .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();
                // No cookie exists yet, which shows that sign-in happens only when the site
                // receives the form.
                Assert.False(await SignedIn(site));
                var back = await site.Client.PostAsync(action, new FormUrlEncodedContent(fields));
                // Landing on the licence message shows the round trip ended on the home page.
                Assert.Contains("Your DEMO company has no license!", await Follow(site, back));
                Assert.True(await SignedIn(site));
            }
        }

        [Fact]
        public async Task UnlinkedUserGetsThePasswordStep()
        {
            var name = Site.NewName("pw");
            Site.CreateUser(name, "Secret-1");
            using (var site = new Site())
            {
                // The user has no linked account, so the AzureAD attempt falls back to a page with
                // a password field.
                Assert.Contains("type=\"password\"", await Follow(site, await Step1(site, name)));
                // The second post has no idp and carries the password, and success is a redirect
                // to the root.
                var done = await site.PostForm("/Account/Login", "/Account/Login", "Company", "demo", "Email", name, "Password", "Secret-1");
                Assert.Equal("/", done.Headers.Location.OriginalString);
            }
        }

        [Fact]
        public async Task UserServiceRefusalsShowTheirMessages()
        {
            // Azure AD signs in an account that no i21 user is linked to.
            using (var site = new Site())
            {
                var authorize = (await Step1(site, Linked())).Headers.Location.OriginalString;
                // Swaps login_hint in the real authorize URL for an address no user is linked to,
                // so the sign-in comes back for an account with no i21 user.
                var other = Regex.Replace(authorize, "login_hint=[^&]*", "login_hint=" + Uri.EscapeDataString(Site.NewName("stranger") + "@contoso.test"));
                Assert.Contains("Please contact the administrator to link your i21 account to your external identity provider.", await Follow(site, await site.Get(other)));
                Assert.False(await SignedIn(site));
            }
            // A linked user outside the business hours of a "Prevent" policy.
            var start = DateTime.Now.AddHours(2);
            // Business hours start two hours from now and last one hour, so the present time is
            // outside them under Prevent. The times are passed as UTC.
            var name = Linked(AccountTests.Policy("strAfterHoursLogin, dtmBusHoursStartTime, dtmBusHoursEndTime", "Prevent", start.ToUniversalTime(), start.AddHours(1).ToUniversalTime()));
            using (var site = new Site())
            {
                // The refusal comes at step one, before any redirect to the server.
                Assert.Contains("You are not allowed to login at this point of time.", await Follow(site, await Step1(site, name)));
                Assert.False(await SignedIn(site));
            }
        }

        [Fact]
        public async Task SignInCallbackRejectsWrongStateAndNonce()
        {
            var name = Linked();
            // The forged token's sub must be this entity id, read back from the new user's
            // credential row.
            var id = Site.Scalar("SELECT intEntityId FROM tblEMEntityCredential WHERE strUserName = @p0", name).ToString();
            using (var site = new Site())
            {
                var authorize = (await Step1(site, name)).Headers.Location.OriginalString;
                string state = Query(authorize, "state"), nonce = Query(authorize, "nonce");
                var issuer = authorize.Substring(0, authorize.IndexOf("/identityserver/")) + "/idsrv";
                // Skips the server and posts a forged id_token straight to the callback, so state
                // and nonce can each be wrong on their own.
                Task<HttpResponseMessage> Callback(string s, string n) => site.Client.PostAsync("/Account/SignInCallback",
                    new FormUrlEncodedContent(new Dictionary<string, string> { ["id_token"] = Token(issuer, id, n), ["state"] = s }));

                // Only a redirect means acceptance, and the SignedIn check confirms that no cookie
                // was set. The wrong pairs run first because the right pair signs the session in,
                // and the real state and nonce still work afterwards.
                Assert.NotEqual(HttpStatusCode.Redirect, (await Callback("wrong", nonce)).StatusCode);
                Assert.False(await SignedIn(site));
                Assert.NotEqual(HttpStatusCode.Redirect, (await Callback(state, "wrong")).StatusCode);
                Assert.False(await SignedIn(site));
                // Both right: taken.
                Assert.Equal(HttpStatusCode.Redirect, (await Callback(state, nonce)).StatusCode);
                Assert.True(await SignedIn(site));
            }
        }

        // An id_token for the audience SignInCallback expects, signed with the site's certificate.
        static string Token(string issuer, string sub, string nonce)
        {
            // Base64url without padding: + becomes -, / becomes _, and trailing = is dropped.
            string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The token is valid from now for 300 seconds, and iat and nbf both equal now.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The fixed prefix is the encoded header. The payload carries the issuer, the audience
            // mvc.owin.hybrid, sub and nonce, and the signed input is header.payload as UTF-8.
            var body = "eyJhbGciOiJSUzI1NiIsInR5cCI6IkpXVCJ9." + B64(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(
                new { iss = issuer, aud = "mvc.owin.hybrid", sub, nonce, iat = now, nbf = now, exp = now + 300 })));
            // Signs with the private key of the site's certificate file using SHA-256 and PKCS#1
            // v1.5 padding. The certificate is disposed after signing.
            using (var cert = new X509Certificate2(Site.Root + "/src/IdSvr/idsrv3test.pfx", "idsrv3test"))
                return body + "." + B64(cert.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public async Task NonceCookiesAreCappedAtTheFourNewestBeforeEachChallenge()
        {
            var name = Linked();
            using (var site = new Site())
            {
                // Names of the nonce cookies the client holds for the site's URL.
                List<string> Nonces() => site.Cookies.GetCookies(new Uri(Site.Url)).Cast<Cookie>().Select(c => c.Name).Where(n => n.StartsWith("OpenIdConnect.nonce")).ToList();
                var made = new List<string>();
                // Seven challenges are more than the five cookies allowed to remain, so older ones
                // must be dropped.
                for (var i = 1; i <= 7; i++)
                {
                    // Valid base64 ("not-readable") that does not unprotect, so never kept.
                    if (i == 5) site.Cookies.Add(new Uri(Site.Url), new Cookie("OpenIdConnect.nonce.unreadable", "bm90LXJlYWRhYmxl"));
                    var before = Nonces();
                    await site.Get((await Step1(site, name)).Headers.Location.OriginalString); // the challenge
                    // Each challenge must add exactly one nonce cookie, or Single throws.
                    // Afterwards only the last five made remain: at i = 7 made has 7 entries, so
                    // Skip(2) leaves the 3rd to 7th. The unreadable cookie added at i = 5 must be
                    // gone as well.
                    made.Add(Nonces().Except(before).Single());
                    // The four newest older ones and the new one.
                    Assert.Equal(made.Skip(Math.Max(0, made.Count - 5)).OrderBy(n => n), Nonces().OrderBy(n => n));
                }
            }
        }
    }
}
