/*
 * Serves the signed-in user's home pages by signing the stored credential into the back-office API
 * and then building a response. Fott is the fullest path: it reads the credential and company
 * preference rows, signs in, gets a local access token, loads an HTML template and adds a script
 * to its head that sets window.user, window.ocr and window.sharedproject. AuthenticateHubSpot
 * swaps an OAuth code for tokens and returns the refresh token to the state page, and
 * AuthorizeHubSpot later hands that token to the back office. Many private helpers fill the
 * UserViewModel or ViewBag from the repository or the back office, and several need the user's
 * token to be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Newtonsoft.Json;
using RestSharp;
using braneTra.Common;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Filters;
using braneTra.Web.Models;
using HtmlAgilityPack;

namespace braneTra.Web.Controllers
{
    [Authorize]
    public partial class HomeController : Controller
    {
        #region Fields

        /// <summary>
        /// Comes in through the constructor, yet Dispose disposes it, so the controller ends the
        /// repository's life.
        /// </summary>
        private IRepository _db;
        /// <summary>
        /// These two stay null unless the private setters run, so the properties below fall back to
        /// the OWIN context.
        /// </summary>
        private ApplicationSignInManager _signInManager;
        private ApplicationUserManager _userManager;
        private Helper _helper;

        #endregion

        #region Properties

        /// <summary>
        /// While the field is null, each read fetches the manager from the OWIN context again
        /// without caching it. Dispose only disposes the fields, so managers fetched this way are
        /// not disposed here.
        /// </summary>
        public ApplicationSignInManager SignInManager
        {
            get { return _signInManager ?? HttpContext.GetOwinContext().Get<ApplicationSignInManager>(); }
            private set { _signInManager = value; }
        }

        public ApplicationUserManager UserManager
        {
            get { return _userManager ?? HttpContext.GetOwinContext().GetUserManager<ApplicationUserManager>(); }
            private set { _userManager = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// A new Helper is created for each controller and disposed with it. It issues the local
        /// access tokens used for back-office calls.
        /// </summary>
        public HomeController(IGCERepository db)
        {
            _db = db;
            _helper = new Helper();
        }

        #endregion

        #region Action Methods

        /// <summary>
        /// Renders the default view, and only POST requests reach it.
        /// </summary>
        [HttpPost, Authorize]
        public async Task<ActionResult> Index(IdSrvAuthenticationProperties props)
        {
            return View();
        }

        [HttpPost]
        public async Task<ActionResult> ChangeCompanyLocation(CurrentCompanyLocationVM model)
       {
            // setCurrentCompanyLocation runs before the redirect. RedirectToRoute turns the
            // model's public properties into route values or query string entries on the "Home"
            // route.
            setCurrentCompanyLocation(model);
            return RedirectToRoute("Home", model);
        }

        /// <summary>
        /// Looks up the credential by the current identity name. The two-factor setup view needs a
        /// back-office sign-in, so a missing row or a failed sign-in sends the user to login.
        /// </summary>
        public async Task<ActionResult> SetupTwoFactor()
        {
            var entity = await _db.GetQuery<tblEMEntityCredential>().Where(e => e.strUserName == User.Identity.Name).AsNoTracking().FirstOrDefaultAsync();
            UserViewModel user = await SigninEntity(entity);
            if (user == null)
                return RedirectToAction("Login", "Account");
            return View(user);
        }

        [AllowAnonymous]
        public async Task<ActionResult> AuthenticateHubSpot(string code, string state)
        {
            // The state value becomes the redirect target, so it must be a local path or an
            // http/https URL on this request's host. Any other value goes to Index before the
            // HubSpot settings are read.
            if (state != null && !IsUrlOfThisSite(state))
            {
                return RedirectToAction("Index");
            }

            var redirect = state;
            // Without a code, or when the exchange fails, the user still returns to the state URL,
            // just without a token.
            if (code != null && state != null)
            {
                // Client id, secret and redirect URI come from the first HubSpot config row.
                var config = await _db.GetQuery<tblCRMHubspotConfig>().FirstOrDefaultAsync();
                var url = "https://api.hubapi.com/oauth/v1/token";
                var reqData = string.Format("grant_type=authorization_code&client_id={0}&client_secret={1}&redirect_uri={2}&code={3}",
                            HttpUtility.UrlEncode(config.strHsClientId),
                            HttpUtility.UrlEncode(config.strHsClientSecret),
                            config.strHsi21RedirectUrl,
                            HttpUtility.UrlEncode(code)
                            );

                var client = new RestClient(url);
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded;charset=utf-8");
                request.AddParameter("application/x-www-form-urlencoded;charset=utf-8", reqData, ParameterType.RequestBody);

                try
                {
                    //Set the MAXIMUM "SecurityProtocol" = TLS 1.2
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    
                    IRestResponse response = client.Execute(request);
                    // Only a 200 answer is parsed. Other status codes and any exception leave
                    // redirect as the plain state URL.
                    if(response.StatusCode == HttpStatusCode.OK)
                    {
                        HubspotTokenViewModel data = JsonConvert.DeserializeObject<HubspotTokenViewModel>(response.Content);
                        // For a state of "/crm/setup", success gives "/crm/setup?token=" followed
                        // by the refresh token.
                        redirect = $"{state}?token={data.refresh_token}";
                    } 
                }
                catch (Exception) { }
            }

            return Redirect(redirect);
        }

        [Authorize]
        public async Task<ActionResult> AuthorizeHubSpot(string token)
        {
            // A null token skips the back-office call, and the user still lands on Index.
            if (token != null)
            {
                var access_token = _helper.GenerateLocalAccessToken(User);
                await Security.RequestAsync<bool>(RequestType.POST, $"crm/api/hubspotintegration/authorizeintegrate?refreshToken={token}", null, access_token);
            }

            return RedirectToAction("Index");
        }

        [NoCache]
        public async Task<ActionResult> Fott(int? sharedTokenId)
        {
            // The name is copied into a local before it is used in the query expression.
            string username = User.Identity.Name;
            var entity = await _db.GetQuery<tblEMEntityCredential>().Where(e => e.strUserName == username).AsNoTracking().FirstOrDefaultAsync();
            tblSMCompanyPreference companyPreference = await _db.GetQuery<tblSMCompanyPreference>().AsNoTracking().FirstOrDefaultAsync();

            // The back-office sign-in needs the stored credential. If no row matches the current
            // name, entity is null, SigninEntity answers null and the user goes back to login.
            UserViewModel user = await SigninEntity(entity);
            if (user == null)
                return RedirectToAction("Login", "Account");
            user.token = await _helper.GenerateLocalAccessToken(user);
            HtmlDocument htmlDoc = new HtmlDocument();
            // The template must exist under the app root and contain a head element, because the
            // script node is appended there.
            htmlDoc.Load(HttpRuntime.AppDomainAppPath + "\\Fott\\index.tpl");

            HtmlNode htmlHead = htmlDoc.DocumentNode.SelectSingleNode("//head");

            // A plain object serializes as {}, so window.ocr is {} when there is no company
            // preference row.
            var ocr = new object();
            if(companyPreference != null)
            {
                // The row was loaded with AsNoTracking, so the decrypted values replace the stored
                // ones only in this in-memory object.
                if(!string.IsNullOrEmpty(companyPreference.strIDPSasURI)) { companyPreference.strIDPSasURI = Security.AesDecrypt(companyPreference.strIDPSasURI); }
                if(!string.IsNullOrEmpty(companyPreference.strIDPApiKey)) { companyPreference.strIDPApiKey = Security.AesDecrypt(companyPreference.strIDPApiKey); }
                ocr = new { accountKey = companyPreference.strIDPSasURI, endpointUri = companyPreference.strIDPEndpointURI, apiKey = companyPreference.strIDPApiKey };
            }

            var sharedproject = new object();
            // window.sharedproject stays {} when no id is given or no matching shared token row
            // exists.
            if (sharedTokenId.HasValue)
            {
                var sharedToken = await _db.GetQuery<tblSMIDPSharedToken>().Where(w => w.intIDPSharedTokenId == sharedTokenId).FirstOrDefaultAsync();
                if (sharedToken != null)
                {
                    sharedproject = new { sharedToken = sharedToken.strSharedToken, connectionName = sharedToken.strConnectionName, connectionAccountKey = sharedToken.strConnectionSasURI };
                }
            }

            // Stored text is HTML-escaped (\u003c...), so no value can close the script element.
            var escapeHtml = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml };
            string vmodel = JsonConvert.SerializeObject(user, escapeHtml);
            HtmlNode htmlNode = HtmlNode.CreateNode("<script></script>");
            htmlNode.SetAttributeValue("type", "text/javascript");
            // Wrapping the assignments in an immediately invoked function keeps helper names out
            // of the global scope; only the three window properties are set.
            htmlNode.InnerHtml = "(function () {" +
            "window.user = " + vmodel + ";" +
            "window.ocr = " + JsonConvert.SerializeObject(ocr, escapeHtml) + ";" +
            "window.sharedproject = " + JsonConvert.SerializeObject(sharedproject, escapeHtml) + ";" +
            "})();";
            htmlHead.ChildNodes.Add(htmlNode);

            // Returns the changed template as HTML rather than rendering a Razor view.
            return Content(htmlDoc.DocumentNode.OuterHtml, "text/html");
        }

        #endregion

        #region Helper Methods

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each disposable is released only when present, so a second Dispose call does not
                // touch the two managers again.
                if (_db != null)
                {
                    _db.Dispose();
                }

                if (_userManager != null)
                {
                    _userManager.Dispose();
                    _userManager = null;
                }

                if (_signInManager != null)
                {
                    _signInManager.Dispose();
                    _signInManager = null;
                }

                if (_helper != null)
                {
                    _helper.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private bool IsUrlOfThisSite(string url)
        {
            // IsLocalUrl accepts app-relative paths such as "/x" or "~/x". Everything else must
            // parse as an absolute URL.
            if (Url.IsLocalUrl(url)) return true;

            Uri target;
            // Hosts are compared without regard to letter case, and the port is not compared, so
            // any port on the same host passes.
            return Uri.TryCreate(url, UriKind.Absolute, out target)
                && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp)
                && Request.Url != null
                && string.Equals(target.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }

        private string GetAccessToken()
        {
            // Expects a claims identity and returns null when no access_token claim exists.
            var claimsIdentity = User.Identity as ClaimsIdentity;
            return claimsIdentity.Claims.Where(claim => claim.Type == "access_token").FirstOrDefault()?.Value;
        }

        private async Task<UserViewModel> SigninEntity(tblEMEntityCredential entity)
        {
            var localToken = _helper.GenerateLocalAccessToken(User);

            // The back office expects the user name and the decrypted stored password as UTF-8
            // Base64. A null entity (no credential row) answers null; a null password, or a
            // request without a User-Agent header throws here.
            if (entity == null) return null;
            // For a user name "abc", the userName field sent is "YWJj". Two-factor is off and
            // portalLogin is empty on this path.
            var user = await Security.RequestAsync<UserViewModel>(RequestType.POST, "i21/api/usersecurity/signinentity", new { userName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(entity.strUserName)), password = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Security.AesDecrypt(entity.strPassword))), portalLogin = string.Empty, is2FA = false, code = string.Empty, userAgent = Request.UserAgent.ToString() }, localToken);

            return user;
        }

        private async Task GetGridLayouts(tblEMEntityCredential entity, UserViewModel user)
        {
            // The Concurrency cookie lists what was already sent. A layout set is reloaded into
            // ViewBag only when no entry matches entity, company, concurrency id and layout
            // version.
            List<ConcurrencyViewModel> concurrencyList = Security.GetCookieValue<List<ConcurrencyViewModel>>("Concurrency");
            bool userFound = concurrencyList.Exists(co => co.EntityId == user.EntityId && co.Company == user.Company && co.GridLayoutConcurrencyId == user.GridLayoutConcurrencyId && co.GridLayoutVersion == user.GridLayoutVersion);
            if (!userFound)
            {
                // Only the rows whose intUserId matches the credential's entity id are read.
                var userGridLayout = await _db.GetQuery<tblSMGridLayout>().Where(w => w.intUserId == entity.intEntityId).ToListAsync();
                if (userGridLayout != null)
                {
                    ViewBag.UserGridLayout = userGridLayout;
                }
            }
            // Same check as above, but it compares CompanyGricLayoutConcurrencyId with the user's
            // company layout concurrency id.
            bool companyFound = concurrencyList.Exists(co => co.EntityId == user.EntityId && co.Company == user.Company && co.CompanyGricLayoutConcurrencyId == user.CompanyGridLayoutConcurrencyId && co.GridLayoutVersion == user.GridLayoutVersion);
            if (!companyFound)
            {
                var companyGridLayout = await _db.GetQuery<tblSMCompanyGridLayout>().ToListAsync();
                if (companyGridLayout != null)
                {
                    ViewBag.CompanyGridLayout = companyGridLayout;
                }
            }
        }

        private bool IsLicenseValid(UserViewModel user)
        {
            var message = string.Empty;
            if (user == null) return false;

            // Installer logins pass without any license check.
            if (user.LoginType == "Installer") return true;

            var strCompany = user.Company ?? string.Empty;
            // Invalid takes precedence over missing. For company "abc" with ysnLicense false, the
            // message is "Your ABC company has no license!" Expiry is checked only when a valid
            // license exists.
            if (!user.ysnLicense || user.ysnInvalid)
                message = "Your " + strCompany.ToUpper() + " company has " + (user.ysnInvalid ? "invalid " : "no ") + "license!";
            else if (user.ysnLicenseExpired)
                message = "Your " + strCompany.ToUpper() + " company license has expired!";

            // Any message means failure, and the text is left in ViewBag.Message for the view.
            if (!string.IsNullOrEmpty(message))
            {
                ViewBag.Message = message;
                return false;
            }

            return true;
        }

        private async Task SetLanguage(UserViewModel user)
        {
            await GetLanguageTranslationHistories(user);
        }

        private async Task GetLanguageTranslationHistories(UserViewModel user)
        {
            // The language name comes through the navigation property, so the query joins each
            // history row to its language.
            user.LanguageTranslationHistories = await _db.GetQuery<tblSMLanguageTranslationHistory>().Select(s => new LanguageTranslationHistory { strLanguage = s.tblSMLanguage.strLanguage, strUnique = s.strUnique }).ToListAsync();
        }

        private async Task<IEnumerable<CompanyLocationViewModel>> GetCompanyLocations(tblEMEntityCredential entity, UserViewModel user)
        {
            // The columns argument limits the reply to id and name. user.token must already be
            // set, as Fott does before its template work.
            user.CompanyLocations = await Security.RequestAsync<IEnumerable<CompanyLocationViewModel>>(RequestType.GET, "i21/api/CompanyLocation/GetCompanyLocations?columns=intCompanyLocationId:strLocationName", null, user.token);
            return user.CompanyLocations;
        }

        private async Task<IEnumerable<LicenseInfoViewModel>> GetLicenseInfo(tblEMEntityCredential entity, UserViewModel user)
        {
            user.LicenseRegistration = await Security.RequestAsync<IEnumerable<LicenseInfoViewModel>>(RequestType.GET, "i21/api/UserSecurity/GetLicenseInfo", null, user.token);
            return user.LicenseRegistration;
        }

        private async Task SetHomePageTranslation(UserViewModel user)
        {
            // ConfigureAwait(false) may resume off the request context, so code after these awaits
            // should not rely on HttpContext or ViewBag.
            user.LanguageTranslationHomePage = await _db.GetQuery<tblSMLanguageTranslationHomepage>()
                .Select(s => new LanguageTranslationHomepage
                {
                    intLanguageId = s.intLanguageId,
                    intLinkTransactionId = s.intLinkTransactionId,
                    ysnNewTab = s.ysnNewTab,
                    strLink = s.strLink,
                    strUnique = s.strUnique,
                    strText = s.strText
                })
                .ToListAsync().ConfigureAwait(false);
        }

        private async Task SetLabelTranslation(UserViewModel user)
        {
            user.LanguageTranslationLabel = await _db.GetQuery<tblSMLanguageTranslationLabel>()
                .Select(s => new LanguageTranslationLabel
                {
                    intLanguageId = s.intLanguageId,
                    intLabelTransactionId = s.intLabelTransactionId,
                    intLanguageLabelCode = s.intLanguageLabelCode,
                    intDataTypeId = s.intDataTypeId,
                    strTranslation = s.strTranslation
                })
                .ToListAsync().ConfigureAwait(false);
        }

        private async Task<IEnumerable<HomeMenuViewModel>> GetHomeMenus(tblEMEntityCredential entity, UserViewModel user)
        {
            // Needs user.CurrentCompanyLocation and user.token to be set. The menus are both
            // returned and placed in ViewBag.HomeMenus.
            var homeMenus = await Security.RequestAsync<IEnumerable<HomeMenuViewModel>>(RequestType.GET, $"i21/api/EntityMenuFavorite/GetHomeMenus?CompanyLocationId={user.CurrentCompanyLocation.intCompanyLocationId}&EntityId={user.EntityId}", null, user.token);
            ViewBag.HomeMenus = homeMenus;
            return homeMenus;
        }

        #endregion
    }
}
