/*
 * Fills a user's page labels with translations of a fixed set of interface strings, in the user's
 * chosen language. GetPageLabels first uses a locally generated access token to check whether the
 * Multi-Language module is licensed. It then reads the user's non-English language from the
 * security settings and checks that translations exist for it. Only when both checks pass does it
 * load the matching translations and pair each label with its text; otherwise the user gets an
 * empty list. The result is written onto the passed view model rather than returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using braneTra.GCE.Model;
using braneTra.GCE.BusinessLayer;
using braneTra.Web.Models;
using Hangfire;
using System.Data.Entity;

namespace braneTra.Web.Controllers
{
    [AuthorizeAttribute]
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Sets user.PageLabels as a side effect, so callers must await the task before reading
        /// that property.
        /// </summary>
        public async Task GetPageLabels(UserViewModel user)
        {
            // Source strings looked up by their text; "records" is listed twice, so the result
            // holds two entries for it, both with the same translation.
            var labels = new[] {
                "Do you want to save the changes you made?",
                "Are you sure you want to delete this record?",
                "You are about to delete",
                "Are you sure you want to continue?",
                "row",
                "rows",
                "CSV (Comma Delimited)",
                "Text (Tab Delimited)",
                "Filter (F3)",
                "View",
                "Schema Only",
                "Save",
                "Save As",
                "Add to Menu",
                "Save As Default",                 
                "Import",
                "Default",
                "Columns",
                "Apply",
                "Cancel",
                "records",
                "Contains",
                "Equals",
                "Not Equal To",
                "Starts With",
                "Ends With",
                "Between",
                "Blank",
                "Not Blank",
                "Show Totals",
                "selected",
                "record",
                "records",
                "Enable Multi-Level Grouping",
                "Sort Ascending",
                "Sort Descending",
                "Clear Sorting",
                "Filter",
                "Group By",
                "Group By with Totals",
                "Clear Group By",
                "Add Filter",
                "Clear Filters",
                "Edited",
                "Saved",
                "Ready",
                "No Need for Approval",
                "Waiting for Approval",
                "Waiting for Submit",
                "Submitted",
                "Unsubmitted",
                "Pending",
                "Rejected",
                "Closed",
                "Approved",
                "Approved with Modifications",
                "Amendment Audit",
                "Yes",
                "No",
                "Ok",
                "Public Comment",
                "Created By",
                "Date/Time",
                "Created on",
                "Updated on",
                "Deleted on",
                "Posted on",
                "Unposted on",
                "Processed on",
                "Created - Record",
                "Updated - Record",
                "Deleted - Record"
        };
            
            // Stays empty when the license or translation checks fail, so PageLabels then becomes
            // an empty list rather than null.
            var localization = new List<LanguageTranslationLight>();

            //SET i21 licensing
            braneTra.Common.i21License i21Lic = new Common.i21License();
            var entityId = user.EntityId;

            //Generate Auth Token
            string auth_token = _helper.GenerateLocalAccessToken(User);

            // Check if multi language module is licensed
            var isMultiLanguageLicensed = await i21Lic.CheckIfLicensed("Multi-Language", auth_token);

            // Users whose language is English, or who have no security row, get null here, because
            // the filter excludes English and FirstOrDefault yields the default for int?.
            int? languageId = await _db.GetQuery<tblSMUserSecurity>()
                                    .Where(w => w.intEntityId == entityId
                                                && w.tblSMLanguage.strLanguage != "English")
                                                .Select(s => s.intLanguageId)
                                                .FirstOrDefaultAsync();

            // Confirms the language has at least one translation row before any label lookup is
            // attempted.
            var hasLanguage = await _db.GetQuery<tblSMLanguageTranslation>()
                                    .Where(w => w.intLanguageId == languageId)
                                    .AnyAsync();

            if (isMultiLanguageLicensed && hasLanguage)
            {
                // Loads in one query only the rows of the user's language whose label matches a
                // listed string, ignoring case.
                var translatedLabels = await _db.GetQuery<tblSMLanguageTranslation>()
                                            .Where(w => labels.Any(a => a.ToLower() == w.strLabel.ToLower()) 
                                                    && w.intLanguageId == languageId)
                                                    .ToListAsync();

                foreach (var label in labels)
                {
                    // Repeats the case-insensitive match in memory; if several rows share a label,
                    // the first one returned wins.
                    var translation = translatedLabels.Where(w => w.strLabel.ToLower() == label.ToLower()).Select(s => s.strTranslation).FirstOrDefault();
                    // A label with no translation still gets an entry with an empty string, so
                    // every listed string appears, in the array's order.
                    localization.Add(new LanguageTranslationLight { strLabel = label, strTranslation = translation ?? "" });
                }
            }

            user.PageLabels = localization;
        }
    }
}
