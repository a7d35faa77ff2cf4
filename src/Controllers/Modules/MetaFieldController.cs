/*
 * Lists the visible custom report menus of one module, ordered by the sort column s. One method
 * does this for a user at a company location, the other for a user role. Both read database views
 * through the shared repository.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>i21/api/metafield: the custom report menus of a module, by location or by role.</summary>
    [Authorize]
    public class MetaFieldController : ModuleApiController
    {
        public MetaFieldController(IGCERepository db) : base(db)
        {
        }

        [HttpGet]
        public List<vyuSMUserRoleMenuLocationMVC> GetNewReportsCustomMenus(string parentMenuId, string strModuleName, int intEntityId, int intEntityUserSecurityID, int intCompanyLocationId)
        {
            // The user is matched by intEntityUserSecurityID against the view's intEntityId. m is
            // compared with the module name, and rows with ysnVisible false are dropped.
            return _db.GetQuery<vyuSMUserRoleMenuLocationMVC>()
                .Where(m => m.intEntityId == intEntityUserSecurityID && m.intCompanyLocationId == intCompanyLocationId && m.m == strModuleName && m.ysnVisible)
                .OrderBy(m => m.s).ToList();
        }

        [HttpGet]
        public List<vyuSMUserRoleMenuSubRoleMVC> GetNewReportsCustomMenuRole(string parentMenuId, string strModuleName, int intEntityId, int? intUserRoleId)
        {
            // This uses the same module and visibility filter as the location query, keyed on the
            // role alone with no location involved.
            return _db.GetQuery<vyuSMUserRoleMenuSubRoleMVC>()
                .Where(m => m.intUserRoleId == intUserRoleId && m.m == strModuleName && m.ysnVisible)
                .OrderBy(m => m.s).ToList();
        }
    }
}
