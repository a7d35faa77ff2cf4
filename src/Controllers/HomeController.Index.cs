/*
 * Builds the home page for a signed-in user by stepping through a fixed chain of checks and then
 * filling one user model for the view. It loads the credential row by user name and signs that
 * entity in. It then tests in order: disabled or portal access, origin user, license, EULA, and
 * either offline setup or two-factor setup, with each failing check returning its own view. If
 * every check passes, helpers load language, locations, license, grid layouts, menus, preferences
 * and translations into the model. The row and the model are passed together to most helpers.
 * Contacts get the Portal view and everyone else the default view.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Optimization;
using braneTra.GCE.Model;
using System.Security.Principal;
using System.Configuration;
using System.Net;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Data.OleDb;
using braneTra.Web.Models;
using braneTra.Common;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System.Security.Claims;
using System.Resources;
using Microsoft.AspNet.Identity.EntityFramework;
using braneTra.GCE.Core;
using System.Web.Configuration;
using System.Web.Security;
using System.Deployment.Internal;

namespace braneTra.Web.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// AllowAnonymous lets the action run without authentication, so the check below sends
        /// anonymous users to the login page itself.
        /// </summary>
        [Filters.NoCache, AllowAnonymous]
        public async System.Threading.Tasks.Task<ActionResult> Index()
        {
            if (!Request.IsAuthenticated)
            {
                return RedirectToAction("Login", "Account");
            }

            var company = Request.QueryString.Get("Company");
            var companyName = Common.Security.GetCompanyName();
            var paramCompanyName = string.Empty;
            if (!string.IsNullOrWhiteSpace(company))
            {
                // Slashes are stripped before comparing, so "Acme/" becomes "Acme". A different
                // company name signs the current user out and restarts login for the requested
                // company.
                paramCompanyName = company.Replace("/", string.Empty);
                if (paramCompanyName != companyName)
                {
                    AuthenticationManager.SignOut("ApplicationCookie"); //logout old user, bug #912
                    return RedirectToAction("Login", "Account", new { Company = paramCompanyName });
                }
            }

            // A missing key gives null, and Convert.ToBoolean(null) is false, so offline mode
            // stays off. Any text other than "true" or "false" throws a FormatException at that
            // call.
            var OfflineEnabled = ConfigurationManager.AppSettings["OfflineEnabled"];

            // A request to ".../Home" is redirected to ".../Home/", and the second request passes
            // this check.
            if (!Request.Url.OriginalString.EndsWith("/"))
            {
                //gridview save request bug fix.. gridview's saving request has no '/' in the end..
                //so the Index page is generated again or redirect to the login page.
                return Redirect(Request.Url.OriginalString + "/");
            }

            // This value is replaced by the query below, which yields null when no row matches the
            // name; SigninEntity receives that null.
            var userRow = new tblEMEntityCredential();

            var idName = User.Identity.Name;
            // When the name has no backslash, LastIndexOf returns -1 and Substring(0) keeps the
            // whole name.
            if (User.Identity.GetType() == typeof(WindowsIdentity))
            {
                // cut off the machine name. ex) DOMAIN\user -> user
                idName = idName.Substring(idName.LastIndexOf("\\") + 1);
            }

            // The match is on the exact user name, and the row is read without change tracking
            // because it is only read here.
            userRow = await _db.GetQuery<tblEMEntityCredential>().Where(
                    e => e.strUserName == idName
                )
                .AsNoTracking()
                .FirstOrDefaultAsync();

            // SigninEntity returns the view model used by every later step. A null result ends the
            // request at the login page.
            var user = await SigninEntity(userRow);

            if (user == null)
                return RedirectToAction("Login", "Account");

            // reset access token per login. it will be used for the report center.
            // it increases security level and also makes the client-side handle reporting request more effectively.
            user.token = await _helper.GenerateLocalAccessToken(user);

            // The flag is true if any one of the three AD settings is on.
            ViewBag.ADEnabled = _helper.IsADEnabled() == true || Startup.isAzureADEnabled == true || Startup.isADEnabled == true;

            // The disabled state is tested first, so a disabled contact sees the disabled message.
            // The cookie is removed before the message view is rendered.
            if (user.ysnDisabled || (user.LoginType == "Contact" && !user.ysnPortalAccess))
            {
                AuthenticationManager.SignOut("ApplicationCookie");
                if (user.ysnDisabled)
                {
                    ViewBag.Message = "This user is disabled. Please contact admin for support.";
                }
                else
                {
                    ViewBag.Message = "This user has no portal access. Please contact admin for support.";
                }
                return View("Errors/Message", user);
            }

            // This is an exact string comparison against the login message set during sign-in.
            if (user.LoginMessage == "Origin User not found!")
            {
                AuthenticationManager.SignOut("ApplicationCookie"); //Rally #DE3449 if user trigger origin user does not existing, user should not be logged in.                
                ViewBag.Message = "Origin User not found!";
                return View("Errors/Message", user);
            }

            //Check License
            if (!IsLicenseValid(user))
            {
                // The license check runs before the EULA. The EULA view appears only for
                // non-contacts with no acceptance records.
                return View("CompanyRegistration", user);
            }
            
            // acceptEULA
            if (user.tblSMLicenseAcceptances.Count < 1 && user.LoginType != "Contact")
            {
                return View("Eula", user);
            }

            // With offline mode on, the two-factor setup check is skipped. A count of zero
            // configuration rows sends the user to the offline setup view.
            if (Convert.ToBoolean(OfflineEnabled))
            {
                var offlineConfigCount = await _db.GetQuery<tblSMOfflineConfiguration>().CountAsync();

                if (offlineConfigCount == 0)
                {
                    return View("OfflineConfiguration", user);
                }
            }
            else
            {
                if (!user.ysnTFAEnabled && user.ysnRequiredTFA)
                {
                    return View("SetupTwoFactor", user);
                }
            }

            // Set language
            setCurrentCompanyLocation(user);
            // The language is set before the translation and menu loading that follows.
            await SetLanguage(user);
            await GetLanguageTranslationHistories(user);
            await GetCompanyLocations(userRow, user);

            await GetLicenseInfo(userRow, user);
            await GetGridLayouts(userRow, user);

            // The session stored under the previous cookie UID is cleared before the cookie is
            // overwritten with the new UID.
            if (!string.IsNullOrEmpty(user.searchScreenUID))
            {
                if (!string.IsNullOrEmpty(Common.Security.GetCookieValue<string>("SearchScreenUID")))
                {
                    SearchScreenSession.ClearSession(Common.Security.GetCookieValue<string>("SearchScreenUID"));
                }
                Common.Security.SetCookieValue("SearchScreenUID", user.searchScreenUID);

            }

            await GetHomeMenus(userRow, user);

            // Only an explicit true selects location-based menus. False or null falls back to
            // menus by role.
            if (user.WithPermissionsApplied == true)
                await GetMenusByLocation(user);
            else
                await GetMenusByRole(user);

            setConcurrencyCookie(user, null);

            await GetCompanyPreference(userRow, user);
            if (user != null)
            {
                if (user.CompanyPreference != null)
                {
                    // The SAS URI and API key are decrypted in place on the model before being
                    // exposed through ViewBag. The endpoint URI is used as stored.
                    if (!string.IsNullOrEmpty(user.CompanyPreference.strIDPSasURI))
                    {
                        user.CompanyPreference.strIDPSasURI = Common.Security.AesDecrypt(user.CompanyPreference.strIDPSasURI);
                        ViewBag.StorageURI = user.CompanyPreference.strIDPSasURI;
                    }
                    if (!string.IsNullOrEmpty(user.CompanyPreference.strIDPEndpointURI))
                    {
                        ViewBag.FormRecognizerEndpoint = user.CompanyPreference.strIDPEndpointURI;
                    }
                    if (!string.IsNullOrEmpty(user.CompanyPreference.strIDPApiKey))
                    {
                        user.CompanyPreference.strIDPApiKey = Common.Security.AesDecrypt(user.CompanyPreference.strIDPApiKey);
                        ViewBag.FormRecognizerKey = user.CompanyPreference.strIDPApiKey;
                    }
                }
            }

            // When no key is configured, the cookie is set to empty, so a key from an earlier
            // response is not kept.
            if (user.CompanyPreference != null && !string.IsNullOrEmpty(user.CompanyPreference.strAzureApplicationInsightsInstrumentationKey))
            {
                var aiKey = user.CompanyPreference.strAzureApplicationInsightsInstrumentationKey;
                ApplicationInsightsHelper.InitializeApplicationInsights(aiKey, companyName);
                Common.Security.SetCookieValue("AzureApplicationInsightsInstrumentationKey", aiKey);
                ViewBag.AzureApplicationInsightsInstrumentationKey = aiKey;
            }
            else
            {
                Common.Security.SetCookieValue("AzureApplicationInsightsInstrumentationKey", string.Empty);
            }

            await SetHomePageTranslation(user);
            await SetLabelTranslation(user);

            // User preferences are loaded only for the "User" login type.
            if (user.LoginType == "User")
            {
                await GetUserPreference(userRow, user);
            }

            // Contacts return here and never reach PopulateLicenseModule.
            if (user.LoginType == "Contact")
            {
                return View("Portal", user);
            }
            
            await PopulateLicenseModule(userRow, user);

            return View(user);
        }
    }
}
