/*
 * Builds the signed-in user's top-level menu for their current company location. It keeps only
 * visible entries from available modules. In multi-company mode it picks rows for the current
 * company and falls back to rows with an empty company when none match. When the Multi-Language
 * license is held and the user's language has translations, labels are replaced by translated text
 * and the original label is kept. The list is returned and also stored in ViewBag.Menus as
 * MenuViewModel items.
 */
using braneTra.Common;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace braneTra.Web.Controllers
{
    [Authorize]
    public partial class HomeController : Controller
    {
        private async Task<List<vyuSMUserRoleMenuLocationMVC>> GetMenus(UserViewModel user)
        {
            var company = braneTra.Common.Security.GetCompanyName();
            bool forMultiCompany = await _helper.IsMultiCompany();
            var available = GetAvailableModules();
            var menus = new List<vyuSMUserRoleMenuLocationMVC>();
            // Only root entries (parent id 0) that are visible, not of the "Origin" module and in
            // the available module list; the query stays deferred until counted or listed.
            IQueryable<vyuSMUserRoleMenuLocationMVC> userMenus = _db.GetQuery<vyuSMUserRoleMenuLocationMVC>()
                .Where(m => m.intEntityId == user.EntityId && m.intCompanyLocationId == user.CurrentCompanyLocation.intCompanyLocationId && m.intParentMenuId == 0 && m.m != "Origin" && m.ysnVisible)
                .Where(m => available.Contains(m.m));
            IQueryable<vyuSMUserRoleMenuLocationMVC> companyMenus;
            if (forMultiCompany)
                companyMenus = userMenus.Where(m => m.cc == company);
            else
                companyMenus = userMenus.Where(m => m.cc == string.Empty);

            // Ordering by the boolean puts rows with a category before rows without one (false
            // sorts first), then orders by s and mid.
            IQueryable<vyuSMUserRoleMenuLocationMVC> orderedMenus = (from m in companyMenus
                                                                     orderby m.strCategory == null, m.s, m.mid
                                                                     select m).AsNoTracking();

            // Count() executes the query; an empty result in multi-company mode switches to the
            // rows whose company is empty.
            if (orderedMenus.Count() == 0 & forMultiCompany)
            {
                orderedMenus = (from m in userMenus.Where(m => m.cc == string.Empty)
                                orderby m.strCategory == null, m.s, m.mid
                                select m).AsNoTracking();
            }
            i21License license = new i21License();
            int entityId = user.EntityId;

            string localToken = _helper.GenerateLocalAccessToken(this.User);
            bool isMultiLanguage = await license.CheckIfLicensed("Multi-Language", localToken);
            int? languageId;
            // Yields null when the user has no security row whose language is other than English.
            languageId = await this._db.GetQuery<tblSMUserSecurity>().Where(w => w.intEntityId == entityId && w.tblSMLanguage.strLanguage != "English").Select(s => s.intLanguageId).FirstOrDefaultAsync();
            bool languageIdExists = await this._db.GetQuery<tblSMLanguageTranslation>().Where(w => w.intLanguageId == languageId).AnyAsync();
            // Translation is applied only when both the license and at least one translation for
            // that language exist; otherwise the ordered rows are loaded as they are.
            if (isMultiLanguage & languageIdExists)
            {
                // Left join on the label: entries without a matching translation keep a null n,
                // while o always carries the original label; Distinct drops identical rows
                // repeated by the join.
                var translated = await (from menu in orderedMenus
                                        join translation in this._db.GetQuery<tblSMLanguageTranslation>().Where(w => w.intLanguageId == languageId)
                                        on menu.n equals translation.strLabel into g
                                        select new { menu, translation = g })
                      .SelectMany(s => s.translation.DefaultIfEmpty(), (s, translation) => new
                      {
                          m = s.menu.m,
                          l = s.menu.l,
                          t = s.menu.t,
                          c = s.menu.c,
                          mid = s.menu.mid,
                          intParentMenuId = s.menu.intParentMenuId,
                          n = translation.strTranslation,
                          o = s.menu.n
                      })
                      .Distinct()
                      .AsNoTracking()
                      .ToListAsync();
                menus = (from m in translated
                         select new vyuSMUserRoleMenuLocationMVC
                         {
                             c = m.c,
                             n = m.n,
                             o = m.o,
                             m = m.m,
                             t = m.t,
                             l = m.l,
                             mid = m.mid,
                             intParentMenuId = m.intParentMenuId
                         }).ToList();
            }
            else
            {
                menus = await orderedMenus.AsNoTracking().ToListAsync();
            }

            // Each view item starts with an empty child list k, and pid copies the parent id.
            ViewBag.Menus = menus.Select(m => new MenuViewModel
            {
                k = new List<MenuViewModel>(),
                c = m.c,
                n = m.n,
                m = m.m,
                t = m.t,
                l = m.l,
                o = m.o,
                mid = m.mid,
                pid = m.intParentMenuId
            }).ToArray();
            return menus;
        }
    }
}
