using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>i21/api/CompanyLocation: the company's locations.</summary>
    [Authorize]
    public class CompanyLocationController : ModuleApiController
    {
        public CompanyLocationController(IGCERepository db) : base(db)
        {
        }

        [HttpGet]
        public IEnumerable<CompanyLocationViewModel> GetCompanyLocations(string columns = null)
        {
            return _db.GetQuery<tblSMCompanyLocation>().OrderBy(l => l.strLocationName)
                .Select(l => new CompanyLocationViewModel { intCompanyLocationId = l.intCompanyLocationId, strLocationName = l.strLocationName }).ToList();
        }
    }
}
