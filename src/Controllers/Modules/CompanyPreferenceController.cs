using System.Linq;
using System.Web.Http;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>i21/api/CompanyPreference: the company preference and whether it changed since a concurrency id.</summary>
    [Authorize]
    public class CompanyPreferenceController : ModuleApiController
    {
        public CompanyPreferenceController(IGCERepository db) : base(db)
        {
        }

        [HttpGet]
        public bool IsConcurrencyUpdated(int intConcurrencyId)
        {
            var preference = _db.GetQuery<tblSMCompanyPreference>().FirstOrDefault();
            return preference == null || preference.intConcurrencyId != intConcurrencyId;
        }

        [HttpGet]
        public CompanyPreferenceViewModel GetCompanyPreference()
        {
            return _db.GetQuery<tblSMCompanyPreference>().Select(p => new CompanyPreferenceViewModel
            {
                intPreferenceConcurrencyId = p.intConcurrencyId,
                strIDPSasURI = p.strIDPSasURI,
                strIDPEndpointURI = p.strIDPEndpointURI,
                strIDPApiKey = p.strIDPApiKey,
                strAzureApplicationInsightsInstrumentationKey = p.strAzureApplicationInsightsInstrumentationKey
            }).FirstOrDefault();
        }
    }
}
