/*
 * Stores a HubSpot refresh token in the CRM configuration row and reports whether it was saved.
 */
using System.Linq;
using System.Web.Http;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>crm/api/hubspotintegration: keeps the HubSpot refresh token of the company's CRM configuration.</summary>
    [Authorize]
    public class HubspotIntegrationController : ModuleApiController
    {
        public HubspotIntegrationController(IGCERepository db) : base(db)
        {
        }

        [HttpPost]
        public bool AuthorizeIntegrate(string refreshToken)
        {
            var config = _db.GetQuery<tblCRMHubspotConfig>().FirstOrDefault();
            // A missing configuration row or an empty token returns false and writes nothing.
            if (config == null || string.IsNullOrEmpty(refreshToken)) return false;
            config.strHsRefreshToken = refreshToken;
            // Save persists the changed token through the repository's context.
            _db.Save();
            return true;
        }
    }
}
