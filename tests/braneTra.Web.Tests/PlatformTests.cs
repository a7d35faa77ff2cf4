/*
 * Covers behaviour that cuts across controllers: clearing connected users at start-up, the
 * security API that reissues bearer tokens, the antiforgery redirect, the no-store header on home
 * and the build meta tag. Read opens a token outside the site using the key file in App_Data and
 * the Bearer purpose. This lets a test compare claims and expiry before and after an API call. The
 * token comes from the Fott page of a freshly signed-in user and goes back in the Authorization
 * header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Xunit;

namespace braneTra.Web.Tests
{
    /// <summary>Site start, the token refresh API and the cross-cutting filters.</summary>
    public class PlatformTests
    {
        [Fact]
        public async Task StartEmptiesEachCompanysConnectedUsers()
        {
            // A row with default values, so the table is not empty before the restart.
            Site.Scalar("INSERT INTO tblSMConnectedUser DEFAULT VALUES");
            // Touching Web.config's write time restarts the site, which runs the start-up
            // clearing.
            Site.Restart(() => File.SetLastWriteTimeUtc(Path.Combine(Site.Root, "src", "Web.config"), DateTime.UtcNow));
            using (var site = new Site())
            {
                // Clearing may finish after the first request, so this sends a login request every
                // 500 ms, up to 60 times (about 30 s), until the count is 0.
                for (int i = 0; i < 60 && Site.Scalar("SELECT COUNT(*) FROM tblSMConnectedUser").ToString() != "0"; i++)
                {
                    await site.Get("/Account/Login");
                    await Task.Delay(500);
                }
                Assert.Equal("0", Site.Scalar("SELECT COUNT(*) FROM tblSMConnectedUser").ToString());
            }
        }

        static AuthenticationTicket Read(string token)
        {
            // The key file holds base64 text, trimmed so a trailing newline does not break
            // decoding.
            var secret = Convert.FromBase64String(File.ReadAllText(Path.Combine(Site.Root, "src", "App_Data", "owin-data-protection.key")).Trim());
            // The Bearer purpose must match the one the site protects tokens with, or the token
            // cannot be read.
            return new TicketDataFormat(new AppDataProtectionProvider(secret).Create("Bearer")).Unprotect(token);
        }

        /// <summary>
        /// Single throws when the claim is missing or appears twice.
        /// </summary>
        static string Claim(AuthenticationTicket ticket, string type) => ticket.Identity.Claims.Single(c => c.Type == type).Value;

        [Fact]
        public async Task SecurityApiRefreshesTheBearerToken()
        {
            using (var site = new Site())
            {
                var name = await site.SignInNewUser();
                var token = Regex.Match(await site.GetText("/Home/Fott"), "\"token\":\"([^\"]+)\"").Groups[1].Value;
                // Sends JSON with the given bearer token and requires 200. The body is decoded as
                // a JSON string, which is the new token.
                async Task<string> Post(string path, string token_, string json)
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token_);
                    var response = await site.Client.SendAsync(request);
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync());
                }

                // Empty body; entityId=77 from the query becomes the i21.ContactParentId claim.
                var changed = await Post("/api/Security/ChangePortalEntity?entityId=77", token, "");
                var before = Read(token);
                var after = Read(changed);
                Assert.Equal("77", Claim(after, "i21.ContactParentId"));
                Assert.Equal(name, Claim(after, ClaimTypes.Name));
                // Name identifier, company and expiry carry over, so a refresh does not lengthen
                // the session.
                Assert.Equal(Claim(before, ClaimTypes.NameIdentifier), Claim(after, ClaimTypes.NameIdentifier));
                Assert.Equal("demo", Claim(after, "i21.Company"));
                Assert.Equal(before.Properties.ExpiresUtc, after.Properties.ExpiresUtc);

                // Built from the changed token, so the book permissions are added while the
                // contact parent from the last call stays.
                var books = await Post("/api/Security/ChangeBookPermission", changed, "[{\"intBookId\":3,\"strBook\":\"Main\"}]");
                Assert.Contains("\"strBook\":\"Main\"", Claim(Read(books), "i21.BookPermissions"));
                Assert.Equal("77", Claim(Read(books), "i21.ContactParentId"));

                var api = new HttpRequestMessage(HttpMethod.Get, "/i21/api/CompanyLocation/GetCompanyLocations");
                api.Headers.Authorization = new AuthenticationHeaderValue("Bearer", books);
                // The final token is accepted by a separate API under /i21/api.
                Assert.Equal(HttpStatusCode.OK, (await site.Client.SendAsync(api)).StatusCode);
            }
        }

        [Fact]
        public async Task AntiForgeryFailureRedirectsToTheSameAddressAndHomeIsNotCached()
        {
            using (var site = new Site())
            {
                // The post carries no antiforgery token, so it fails and is redirected back to the
                // same address, query included.
                var response = await site.Client.PostAsync("/Account/Login?Company=demo", new FormUrlEncodedContent(new Dictionary<string, string> { { "Email", "x" }, { "Password", "y" } }));
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("/Account/Login?Company=demo", response.Headers.Location.OriginalString);
                Assert.True((await site.Get("/")).Headers.CacheControl.NoStore);
                Assert.Contains("<meta name=\"build\" content=\"1.0.0\" />", await site.GetText("/Account/Login"));
            }
        }
    }
}
