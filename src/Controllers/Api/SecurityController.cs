/*
 * Web API endpoints that take the caller's access token from the Authorization header and pass it
 * to the shared Helper to be rewritten, either with a new portal entity id or with a set of book
 * permissions. Each action returns Helper's result string. The controller creates its own Helper
 * and disposes it with the controller.
 */
using braneTra.Common;
using System.Collections.Generic;
using System.Web.Http;

namespace braneTra.Web.Controllers.Api
{
    public class SecurityController : ApiController
    {
        private Helper _helper;

        public SecurityController()
        {
            _helper = new Helper();
        }
        
        [HttpPost]
        public string ChangePortalEntity(int entityId)
        {
            // Drops the "Bearer " or "Basic " prefix, so the bare token goes to Helper whichever
            // scheme the client sent.
            string accessToken = Request.Headers.Authorization.ToString()?.Replace("Bearer ", string.Empty).Replace("Basic ", string.Empty);

            Dictionary<string, string> keyValue = new Dictionary<string, string>();
            // The entity id is stored under the "i21.ContactParentId" key as a string, so 42
            // becomes "42".
            keyValue.Add("i21.ContactParentId", entityId.ToString());

            return _helper.UpdateLocalAccessToken(accessToken, keyValue);
        }

        [HttpPost]
        public string ChangeBookPermission(ICollection<BookPermission> permissions)
        {
            string accessToken = Request.Headers.Authorization.ToString()?.Replace("Bearer ", string.Empty).Replace("Basic ", string.Empty);
            
            return _helper.UpdateLocalAccessTokenByBookPermission(accessToken, permissions);
        }

        /// <summary>
        /// The Helper is disposed whatever the value of disposing, before the base controller's own
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_helper != null)
            {
                _helper.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
