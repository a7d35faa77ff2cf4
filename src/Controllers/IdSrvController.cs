/*
 * Adds a company-selection step to an IdentityServer partial login. The GET shows the picker. The
 * POST stores the chosen company and debug flag in cookies, appends a company claim and resumes
 * the login at its restart URL. When no partial login exists, either action starts a fresh
 * authorize request through RedirectToIdentityServer. That method signs in a temporary identity
 * that holds the state and nonce it sends.
 */
using System;
using System.Web;
using System.Web.Mvc;

using Microsoft.Owin.Security;
using Microsoft.AspNet.Identity.Owin;

using IdentityServer3.Core.Configuration;

using braneTra.Common;
using braneTra.Web.Models;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Linq;
using IdentityServer3.Core.Extensions;
using IdentityModel.Client;

namespace braneTra.Web.Controllers
{
    public class IdSrvController : BaseController
    {
        public const int MaxSignInMessageLength = 100;

        [HttpGet]
        public async Task<ActionResult> SelectCompany(string signin)
        {
            var env = Request.GetOwinContext().Environment;
            var partialLogin = await env.GetIdentityServerPartialLoginAsync();

            if(partialLogin == null)
            {
                return RedirectToIdentityServer();
            }


            var model = new LoginViewModel() { };

            return View(model);
        }


        [HttpPost]
        public async Task<ActionResult> SelectCompany(string signin, LoginViewModel model)
        {
            var ctx = Request.GetOwinContext();
            var env = ctx.Environment;


            var partialLogin = await env.GetIdentityServerPartialLoginAsync();
            if (partialLogin == null)
            {
                return RedirectToIdentityServer();
            }

            // An empty choice clears earlier model errors so only this message shows, and it
            // redisplays the form without touching the partial login.
            if (string.IsNullOrEmpty(model.Company))
            {
                ModelState.Clear();
                ModelState.AddModelError("Company", "Please select a company.");
                return View(model);
            }

            Security.SetCookieValue<string>("Company", model.Company, null);
            Security.SetCookieValue<string>("Debug", model.Debug.ToString(), Response.Cookies.Get(Security.CookieName));


            // add claim
            var claims = partialLogin.Claims.ToList();
            claims.Add(new Claim("company", model.Company));
            // The claims are copied, extended and written back as a whole; the restart URL read
            // afterwards resumes the same login with them.
            await env.UpdatePartialLoginClaimsAsync(claims);



            var resumeUrl = await env.GetPartialLoginRestartUrlAsync(); 
            
            return Redirect(resumeUrl);
        }

        public ActionResult RedirectToIdentityServer()
        {
            // Fresh random state and nonce values, each a GUID written as 32 hex digits without
            // dashes, are kept as claims of a signed-in TempState identity and are also sent in
            // the authorize URL.
            var state = Guid.NewGuid().ToString("N");
            var nonce = Guid.NewGuid().ToString("N");

            var claims = new ClaimsIdentity("TempState");
            claims.AddClaim(new Claim("state", state));
            claims.AddClaim(new Claim("nonce", nonce));

            Request.GetOwinContext().Authentication.SignIn(claims);

            var baseUrl = Security.GetBaseAddress() + "/";
            var authorization = new AuthorizeRequest(baseUrl + "identityserver/connect/authorize");
            // Requests an identity token and an access token together for the fixed client, scopes
            // and acr value, returning to the site's base address.
            var authorizeUrl = authorization.CreateAuthorizeUrl(
                "i21.mvc",
                "id_token token",
                "openid profile roles i21Api",
                redirectUri: baseUrl,
                state: state,
                nonce: nonce,
                acrValues: "idp:AzureAD"

                );

            return Redirect(authorizeUrl);
        }
    }
}
