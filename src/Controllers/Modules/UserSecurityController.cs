/*
 * Signs an entity in with a user name and password, mails a forgotten password, and reports the
 * company's licences, all through Web API actions over the injected repository. SigninEntity and
 * SendPassword both check the caller's credentials before they touch the database. SigninEntity
 * then decodes the posted fields with Decode, matches them against tblEMEntityCredential, and
 * builds a principal for the matched entity to hand to Helper. GetLicenseInfo only reads, and
 * flattens each licence together with the names of its modules.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using braneTra.Common;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using Newtonsoft.Json.Linq;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>i21/api/usersecurity: the back office's sign-in of an entity and its licence figures.</summary>
    public class UserSecurityController : ModuleApiController
    {
        public UserSecurityController(IGCERepository db) : base(db)
        {
        }

        /// <summary>
        /// Checks the Base64 user name and password (userName/password or strUserName/strPassword)
        /// against the company's credentials, for a caller holding the site's Bearer token or a
        /// Basic token, and answers the user's UserViewModel.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> SigninEntity([FromBody] JObject body)
        {
            // Either an authenticated caller or Basic credentials is enough, and this check runs
            // before the body is read.
            if (!User.Identity.IsAuthenticated && Security.GetBasicCredentials() == null) return Unauthorized();

            var userName = Decode(body, "userName", "strUserName");
            var password = Decode(body, "password", "strPassword");
            var credential = await _db.GetQuery<tblEMEntityCredential>().AsNoTracking().FirstOrDefaultAsync(c => c.strUserName == userName);
            // An unknown user name, a missing or badly encoded field and a wrong password all end
            // in the same 401, so the answer does not say which one failed.
            if (credential == null || password == null || Security.AesDecrypt(credential.strPassword) != password) return Unauthorized();

            // The principal describes the matched entity, not the caller: its NameIdentifier is
            // intEntityId as text and its Name is the stored user name.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, credential.intEntityId.ToString()), new Claim(ClaimTypes.Name, credential.strUserName) }, "Bearer");
            using (var helper = new Helper())
                return Ok(await helper.GetUserInfo(new ClaimsPrincipal(identity)));
        }

        /// <summary>Mails the user name and password of the entity with that e-mail, for a caller holding a Basic token of the company.</summary>
        [HttpPost]
        public async Task<IHttpActionResult> SendPassword(string email)
        {
            if (Security.GetBasicCredentials() == null) return Unauthorized();

            var entity = await _db.GetQuery<tblEMEntity>().AsNoTracking().FirstOrDefaultAsync(e => e.strEmail == email);
            // The credential is looked up only when some entity has that e-mail, and either miss
            // gives 404. If several entities share the e-mail, the first one found is used.
            var credential = entity == null ? null : await _db.GetQuery<tblEMEntityCredential>().AsNoTracking().FirstOrDefaultAsync(c => c.intEntityId == entity.intEntityId);
            if (credential == null) return NotFound();

            Mailer.Send("Your i21 password", string.Format("User name: {0}\nPassword: {1}", credential.strUserName, Security.AesDecrypt(credential.strPassword)), email, Security.GetCompanyName());
            return Ok("Your password has been sent to your email.");
        }

        [HttpGet]
        public IEnumerable<LicenseInfoViewModel> GetLicenseInfo()
        {
            // ToList runs the licence query first, so the projection runs in memory and each
            // licence's tblSMLicenseModules loads lazily while the repository's context is still
            // open.
            return _db.GetQuery<tblSMLicense>().ToList().Select(l => new LicenseInfoViewModel
            {
                intLicenseId = l.intLicenseId,
                strUniqueId = l.strUniqueId,
                strCustomer = l.strCustomer,
                strCompanyId = l.strCompanyId,
                intNumberOfUsers = l.intNumberOfUser,
                intNumberOfAdmin = l.intNumberOfAdmin,
                intMaxStores = l.intMaxStores,
                intMaxConsignmentStores = l.intMaxConsignmentStores,
                dtmLicenseExpiration = l.dtmLicenseExpiration,
                dtmSupportExpiration = l.dtmSupportExpiration,
                strDescription = l.strDescription,
                lstModules = l.tblSMLicenseModules.Select(m => m.strModuleName).ToList()
            }).ToList();
        }

        private static string Decode(JObject body, params string[] names)
        {
            // The names are tried in order and the first one present wins. For a body holding only
            // strUserName, set to the Base64 of "abc", the result is "abc". A null body gives
            // null.
            var value = names.Select(n => (string)body?[n]).FirstOrDefault(v => v != null);
            if (value == null) return null;
            // Text that is not valid Base64 gives null instead of an exception, and SigninEntity
            // then answers 401.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
            catch (FormatException) { return null; }
        }
    }
}
