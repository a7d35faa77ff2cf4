/*
 * Lets a client check whether its copy of a user's preference is stale by comparing concurrency
 * ids, or fetch the current id.
 */
using System.Linq;
using System.Web.Http;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>i21/api/UserPreference: a user's preference and whether it changed since a concurrency id.</summary>
    [Authorize]
    public class UserPreferenceController : ModuleApiController
    {
        public UserPreferenceController(IGCERepository db) : base(db)
        {
        }

        [HttpGet]
        public bool GetIsConcurrencyUpdated(int intEntityId, int intConcurrencyId)
        {
            var preference = _db.GetQuery<tblSMUserPreference>().FirstOrDefault(p => p.intEntityUserSecurityId == intEntityId);
            // A missing preference counts as changed. For example, if the stored id is 5, passing
            // 5 returns false and passing 4 returns true.
            return preference == null || preference.intConcurrencyId != intConcurrencyId;
        }

        [HttpGet]
        public UserPreferenceViewModel GetUserPreference(int intEntityUserSecurityId)
        {
            // Returns null when the user has no preference row. Only the concurrency id is
            // projected.
            return _db.GetQuery<tblSMUserPreference>().Where(p => p.intEntityUserSecurityId == intEntityUserSecurityId)
                .Select(p => new UserPreferenceViewModel { intConcurrencyId = p.intConcurrencyId }).FirstOrDefault();
        }
    }
}
