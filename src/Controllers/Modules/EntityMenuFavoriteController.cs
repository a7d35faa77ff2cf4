/*
 * Returns the menus a user has pinned as favorites at one company location, in their sort order,
 * as view models for the home page. The query runs against the repository held by
 * ModuleApiController.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>i21/api/EntityMenuFavorite: the menus a user keeps on the home page of a location.</summary>
    [Authorize]
    public class EntityMenuFavoriteController : ModuleApiController
    {
        public EntityMenuFavoriteController(IGCERepository db) : base(db)
        {
        }

        [HttpGet]
        public IEnumerable<HomeMenuViewModel> GetHomeMenus(int companyLocationId, int entityId)
        {
            // Both the user and the location must match, so an unknown pair gives an empty list
            // and not null. ToList runs the query before the method returns.
            return _db.GetQuery<tblSMEntityMenuFavorite>()
                .Where(f => f.intEntityId == entityId && f.intCompanyLocationId == companyLocationId)
                .OrderBy(f => f.intSort)
                .Select(f => new HomeMenuViewModel { intMenuId = f.intMenuId, strMenuName = f.strMenuName, strCommand = f.strCommand, intSort = f.intSort }).ToList();
        }
    }
}
