/*
 * Builds the top-level menu entries for a user's role, filtered to visible items from the
 * available modules and sorted, then stores them in ViewBag.Menus and returns them. The module
 * list is narrowed further when IsContact reports true for the role. When the Multi-Language
 * license check passes and translations exist for the user's non-English language, each menu's n
 * is replaced by its translation and the prior n is kept in o. The result and ViewBag.Menus come
 * from the same list, so they share its order.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using System.Web.Mvc;
using System.Threading.Tasks;


namespace braneTra.Web.Controllers
{
    [Authorize]
    public partial class HomeController : Controller
    {
        protected async Task<List<vyuSMUserRoleMenuSubRoleMVC>> GetAvailableMenu(UserViewModel user)
        {
            var availableModules = GetAvailableModules();

            // A null role id becomes 0 for the contact checks only; the query below still compares
            // against the nullable user.intUserRoleId.
            int userRoleId = user.intUserRoleId ?? 0;
            var parentMenu = new List<vyuSMUserRoleMenuSubRoleMVC>();
            var isScreenContact = await IsContact(userRoleId);
            if (isScreenContact)
            {
                // Replaces the module list, so the query below sees the narrowed set.
                availableModules = await ExcludeModuleByEntityType(availableModules, userRoleId);
            }

            // Ordering on strCategory == null puts rows that have a category first, because false
            // sorts before true.
            IQueryable<vyuSMUserRoleMenuSubRoleMVC> query = _db.GetQuery<vyuSMUserRoleMenuSubRoleMVC>()

                .Where(m => m.intUserRoleId == user.intUserRoleId)
                .Where(m => m.intParentMenuId == 0)
                .Where(m => m.m != "Origin") // not origin             
                .Where(m => m.ysnVisible)
                .Where(m => availableModules.Contains(m.m))
                .OrderBy(m => m.strCategory == null)
                .ThenBy(m => m.s)
                .ThenBy(m => m.mid)
                .AsNoTracking();

            var licenseHelper = new Common.i21License();
            var entityId = user.EntityId;
            var generatedToken = _helper.GenerateLocalAccessToken(User);
            var isMultiLanguage = await licenseHelper.CheckIfLicensed("Multi-Language", generatedToken);
            // Takes the first matching row's intLanguageId; with no non-English language the
            // default value is used, so the translation check below then looks for that default.
            var languageId = await _db.GetQuery<tblSMUserSecurity>().Where(w => w.intEntityId == entityId && w.tblSMLanguage.strLanguage != "English").Select(s => s.intLanguageId).FirstOrDefaultAsync();
            // The single & evaluates both operands, so the translation lookup runs even when the
            // license check is false.
            if (isMultiLanguage & (await _db.GetQuery<tblSMLanguageTranslation>().AnyAsync(w => w.intLanguageId == languageId)))
            {
                // GroupJoin with SelectMany and DefaultIfEmpty is a left join on n against
                // strLabel, so a menu without a translation stays in the list with a null n.
                var translatedMenus = await query
                    .GroupJoin(
                        _db.GetQuery<tblSMLanguageTranslation>().Where(w => w.intLanguageId == languageId),
                        m => m.n,
                        o => o.strLabel,
                        (menu, translation) => new
                        {
                            menu,
                            translation
                        }).SelectMany(s =>
                                    s.translation.DefaultIfEmpty(),
                                    (m, translation) => new
                                    {
                                        m = m.menu.m,
                                        l = m.menu.l,
                                        t = m.menu.t,
                                        c = m.menu.c,
                                        mid = m.menu.mid,
                                        intParentMenuId = m.menu.intParentMenuId,
                                        n = translation.strTranslation,
                                        o = m.menu.n,
                                        noCategory = m.menu.strCategory == null,
                                        s = m.menu.s
                                    }
                        ).Distinct()
                        // Distinct drops the order of the query, so it is applied again.
                        .OrderBy(m => m.noCategory)
                        .ThenBy(m => m.s)
                        .ThenBy(m => m.mid)
                        .ToListAsync();
                // Maps back to the view type in memory; strCategory and s are not copied, so the
                // order already applied is what remains.
                parentMenu = translatedMenus.Select(m =>
                                new vyuSMUserRoleMenuSubRoleMVC()
                                {
                                    c = m.c,
                                    n = m.n,
                                    o = m.o,
                                    m = m.m,
                                    t = m.t,
                                    l = m.l,
                                    mid = m.mid,
                                    intParentMenuId = m.intParentMenuId
                                }
                            ).ToList();
            }
            else
            {
                parentMenu = await query.AsNoTracking().ToListAsync();
            }

            // Each entry starts with an empty k list.
            ViewBag.Menus = parentMenu.Select(m => new MenuViewModel
            {
                k = new List<MenuViewModel>(),
                c = m.c,
                n = m.n,
                m = m.m,
                t = m.t,
                l = m.l,
                o = m.o,
                mid = m.mid, // menu id
                pid = m.intParentMenuId
            }).ToArray();

            return parentMenu;
        }   
    }
}
