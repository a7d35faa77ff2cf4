/*
 * Serves a test framework page. It finds the signed-in user's credential row, re-signs that user
 * through this site's own usersecurity API, and embeds the returned user model as JSON in a script
 * element. That script goes into the head of an HTML template loaded from disk. Automation returns
 * a module's UI test page as it is. A missing user, or a failed sign-in call, yields an empty
 * UserViewModel.
 */
using HtmlAgilityPack;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using Newtonsoft.Json;
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Mvc;

using braneTra.Common;

namespace braneTra.Web.Controllers
{
    [Authorize]
    public class TestFrameworkController : Controller
    {
        private IRepository _db;
        private Helper _helper;

        public TestFrameworkController(IGCERepository db)
        {
            _db = db;
            _helper = new Helper();
        }

        public async Task<ActionResult> Index()
        {
            // Any URL that does not end in "/" is redirected to the same URL with a slash added,
            // so the page is only rendered from the slash form.
            if (!Request.Url.OriginalString.EndsWith("/"))
            {
                return Redirect(Request.Url.OriginalString + "/");
            }

            // AsNoTracking matters: SigninEntity overwrites the name and password on this object,
            // and none of that is tracked by the context.
            tblEMEntityCredential user = await _db.GetQuery<tblEMEntityCredential>()
                                                  .Where(e => e.strUserName == User.Identity.Name)
                                                  .AsNoTracking()
                                                  .FirstOrDefaultAsync();

            UserViewModel model = await SigninEntity(user);
            
            // EscapeHtml escapes characters such as < and > in string values, so data inside the
            // JSON cannot close the script element it is written into.
            string serialized = JsonConvert.SerializeObject(model, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });

            HtmlDocument html = new HtmlDocument();
            // The template path is taken from the parent of the application base directory, not
            // from the base directory itself.
            html.Load(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName + @"\app\TestFramework\index.tpl");

            HtmlNode head = html.DocumentNode.SelectSingleNode("//head");
            HtmlNode initInfo = HtmlNode.CreateNode("<script></script>");
            initInfo.SetAttributeValue("type", "text/javascript");
            // The script sets the global braneTra.Info to the serialized user model as soon as the
            // page loads.
            initInfo.InnerHtml = string.Join("", new string[]
            {
                "(function () {",
                "braneTra = {};",
                "braneTra.Info = " + serialized, 
                "})();"
            });
            head.ChildNodes.Add(initInfo);

            return Content(html.DocumentNode.OuterHtml, "text/html");
        }

        public async Task<ActionResult> Automation(string module)
        {
            string baseDirectory = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;
            HtmlDocument html = new HtmlDocument();
            // The module name is put straight into the path, so each module needs its own
            // app\{module}\test-ui\UI-Tests.html file.
            html.Load(baseDirectory + $@"\app\{module}\test-ui\UI-Tests.html");

            return Content(html.DocumentNode.OuterHtml, "text/html");
        }

        private async Task<UserViewModel> SigninEntity(tblEMEntityCredential entity)
        {
            // Without a credential row there is nothing to sign in with, so an empty model comes
            // back and no request is sent.
            if (entity == null) return new UserViewModel();
            // The decrypted password and the identity name are Base64-encoded from ASCII bytes
            // before the sign-in endpoint receives them.
            entity.strUserName = Convert.ToBase64String(Encoding.ASCII.GetBytes(User.Identity.Name));
            entity.strPassword =
                Convert.ToBase64String(Encoding.ASCII.GetBytes(Security.AesDecrypt(entity.strPassword)));
            
            var currentScheme = HttpContext.Request.Url.Scheme;
            var currentAuthority = HttpContext.Request.Url.Authority;
            var currentPath = HttpContext.Request.ApplicationPath;
            currentPath = (currentPath == "/") ? string.Empty : currentPath;

            HttpResponseMessage response;
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri($"{currentScheme}://{currentAuthority}{currentPath}/");
                client.DefaultRequestHeaders.Accept.Clear();
                // The Basic header value comes from Helper, built from the credential object whose
                // fields were just re-encoded.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _helper.CreateAuthorizationToken(entity));
                response = await client.PostAsJsonAsync("i21/api/usersecurity/signinentity", new {entity.strUserName, entity.strPassword, LanguageCode = string.Empty, LoggedFromPortal = false, TerminalControlNumber = string.Empty, UserAgent = Request.UserAgent.ToString()});
            }

            // Any non-success status yields an empty model, just as a missing user does.
            if (response.IsSuccessStatusCode)
            {
                UserViewModel responseDetail = await response.Content.ReadAsAsync<UserViewModel>();
                return responseDetail;
            }

            return new UserViewModel();
        }

        /// <summary>
        /// The injected repository and the Helper are both disposed here, so this controller owns
        /// the repository for the length of the request.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_db != null)
                    _db.Dispose();

                if (_helper != null)
                    _helper.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
