/*
 * Fills a user view model with the user's language settings and builds the header and menu labels
 * with their translations for the view. PopulateUser reads the user's language from the security
 * record and sets whether it is English, whether Multi-Language is licensed, and which languages
 * can be chosen. PopulateLanguageLabels pairs each fixed label with a translation when one
 * applies, or with an empty string otherwise, and stores the pairs in ViewBag.PageLabels.
 */
using braneTra.Common;
using braneTra.GCE.Model;
using braneTra.GCE.BusinessLayer;
using braneTra.Web.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Security.Claims;
using System.Threading.Tasks;

namespace braneTra.Web.Controllers
{
    public partial class HomeController : Controller
    {
        private async Task PopulateUser(UserViewModel user)
        {
            // The license check uses a local access token built from the current User.
            bool isLang = await new braneTra.Common.i21License().CheckIfLicensed("Multi-Language", _helper.GenerateLocalAccessToken(User));
            // The projection reads the language name through the navigation property, all in one
            // query.
            var language = await _db.GetQuery<tblSMUserSecurity>()
                .Where(w => w.intEntityId == user.EntityId)
                .Select(s => new { s.intLanguageId, s.tblSMLanguage.strLanguage })
                .FirstOrDefaultAsync();

            // When the user has no security record, the model is left unchanged, including
            // Languages.
            if (language != null)
            {
                user.intLanguageId = language.intLanguageId;
                user.strLanguage = language.strLanguage;
                // Only the exact name "English" counts as the default language.
                user.ysnDefaultLanguage = language.strLanguage == "English";
                user.ysnLanguageTranslationEnabled = isLang;

                // The choices are languages with at least one translation row, plus English,
                // loaded without change tracking.
                user.Languages = await _db.GetQuery<tblSMLanguage>()
                .Where(w => w.tblSMLanguageTranslations.Any() || w.strLanguage == "English").AsNoTracking().ToListAsync();
            }
        }

        private async Task PopulateLanguageLabels(UserViewModel user)
        {
            var labels = new[] { "Screens", "Open Screens", "Recent", "Recently Viewed Records", "Notifications", "Activities", "Company", "Location", "Copyright", "All rights reserved", "Version", "Filter Menu", "Home", "Customize", "Profile", "Preferences", "Change Password", "Full Screen (F11)", "Lock Screen", "Help Desk", "Documentation", "Release Notes", "System Info", "System Info", "Help", "About i21", "About", "Select Company Location", "Company Location", "Change Location", "Cancel", "Language", "Change Language", "Settings", "Support", "Logout", "Select Language" };
            var page = new List<Tuple<string, string>>();
            bool isLang = await new braneTra.Common.i21License().CheckIfLicensed("Multi-Language", _helper.GenerateLocalAccessToken(User));
            int entityId = user.EntityId;
            int? languageId = null;

            // A user whose language is English matches no row, so languageId gets the default that
            // FirstOrDefaultAsync returns.
            languageId = await _db.GetQuery<tblSMUserSecurity>().Where(w => w.intEntityId == entityId && w.tblSMLanguage.strLanguage != "English").Select(s => s.intLanguageId).FirstOrDefaultAsync();

            // Translations are used only when the license is active and the language has at least
            // one translation row.
            if (isLang & await _db.GetQuery<tblSMLanguageTranslation>().Where(w => w.intLanguageId == languageId).AnyAsync())
            {
                // This one query loads only the rows whose label matches a list entry, ignoring
                // case.
                var trans = await _db.GetQuery<tblSMLanguageTranslation>().Where(w => labels.Any(a => a.ToLower() == w.strLabel.ToLower()) && w.intLanguageId == languageId).ToListAsync();
                foreach (var label in labels)
                {
                    // Matching ignores case, as the query does.
                    var text = trans.Where(w => string.Equals(w.strLabel, label, StringComparison.OrdinalIgnoreCase)).Select(s => s.strTranslation).FirstOrDefault();
                    // A label with no translation gets an empty string, so the list has one entry
                    // per label, in array order, duplicates included.
                    page.Add(Tuple.Create(label, text ?? ""));
                }
            }
            else
            {
                foreach (var label in labels)
                {
                    page.Add(Tuple.Create(label, ""));
                }
            }

            // The view reads this as a list of label and translation pairs.
            ViewBag.PageLabels = page;
        }
    }
}
