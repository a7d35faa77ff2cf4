using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using braneTra.GCE.Model;
using braneTra.GCE.BusinessLayer;
using braneTra.Web.Models;
using braneTra.Web.Helpers;
using Hangfire;
using System.Data.Entity;

namespace braneTra.Web.Controllers
{
    [AuthorizeAttribute]
    public partial class HomeController : Controller
    {
        public async Task GetPageLabels(UserViewModel user)
        {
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
            
            var localization = new List<LanguageTranslationLight>();

            //SET i21 licensing
            braneTra.Common.i21License i21Lic = new Common.i21License();
            var entityId = user.EntityId;

            //Generate Auth Token
            string auth_token = _helper.GenerateLocalAccessToken(User);

            // Check if multi language module is licensed
            var isMultiLanguageLicensed = await i21Lic.CheckIfLicensed("Multi-Language", auth_token);

            // Takes the user's first language that isn't English. A user set to English gets no
            // translations.
            int? languageId = await _db.GetQuery<tblSMUserSecurity>()
                                    .Where(w => w.intEntityId == entityId
                                                && w.tblSMLanguage.strLanguage != "English")
                                                .Select(s => s.intLanguageId)
                                                .FirstOrDefaultAsync();

            // Checked separately from the license so labels are only fetched when this language
            // actually has translation rows.
            var hasLanguage = await _db.GetQuery<tblSMLanguageTranslation>()
                                    .Where(w => w.intLanguageId == languageId)
                                    .AnyAsync();

            // Unless both conditions hold, PageLabels is set to an empty list, not null. Callers
            // then get no label entries at all rather than untranslated ones.
            if (isMultiLanguageLicensed && hasLanguage)
            {
                // Matching ignores case on both sides, so a stored label differing only in
                // capitals still counts. All labels come back in one query instead of one query
                // per label.
                var translatedLabels = await _db.GetQuery<tblSMLanguageTranslation>()
                                            .Where(w => labels.Any(a => a.ToLower() == w.strLabel.ToLower()) 
                                                    && w.intLanguageId == languageId)
                                                    .ToListAsync();

                // One entry is added per array element, in array order. A label listed twice
                // appears twice.
                foreach (var label in labels)
                {
                    // A label with no translation gets an empty string rather than null.
                    var translation = translatedLabels.Where(w => w.strLabel.ToLower() == label.ToLower()).Select(s => s.strTranslation).FirstOrDefault();
                    localization.Add(new LanguageTranslationLight { strLabel = label, strTranslation = translation ?? "" });
                }
            }

            user.PageLabels = localization;
        }

        public async Task<List<vyuSMUserRoleMenuLocationMVC>> GetMenus(UserViewModel user)
        {
            var company = _helper.GetDefaultCompany(user.EntityId);
            var available = HttpContext.Application[Constants.Available] as IEnumerable<string>;

            var licModules = user.licensedModules;
            // Menu 51 is kept only when its program name is non-empty and appears in the
            // application's available list. Children of "Financial Reports" depend on licensing.
            // "Import FR Templates" needs add-ons plus a license for FinancialReporting when the
            // default company is "Philippines", and for ExcelExporting otherwise. Every other
            // child needs only FinancialReporting licensed. All other rows pass regardless of
            // licensing.
            var menus = _db.GetQuery<vyuSMUserRoleMenuLocationMVC>()
                      .Where(w => w.intUserRoleID == user.UserRoleId
                            && w.intEntityId == user.EntityId
                             && w.strLocation == "Menu"
                                && (w.intMenuID == 51 ? (available.Contains(w.strJavascriptProgram) && w.strJavascriptProgram != null
                                                         && w.strJavascriptProgram != "") : true)
                                && (w.strParent == "Financial Reports" ? (w.strMenuName == "Import FR Templates") ?
                                          company == "Philippines" ? licModules.FinancialReporting.IncludeAddOns && licModules.FinancialReporting.Licensed :
                                            licModules.ExcelExporting.IncludeAddOns && licModules.ExcelExporting.Licensed :
                                                licModules.FinancialReporting.Licensed : true)
                      ).Select(s => new
                      {
                          intMenuID = s.intMenuID,
                          strMenuName = s.strMenuName,
                          strParent = (s.strSubOfMenu == "Project Accounting" && (s.strJavascriptProgram != "" && s.strJavascriptProgram != null
                          && !available.Contains(s.strJavascriptProgram))) ? "Home" : s.strParent,
                          intPatternId = s.intPatternId,
                          strFeatureName = s.strFeatureName,
                          strLocation = s.strLocation,
                          intSort = s.intSort,
                          intOrigSort = s.intOrigSort,
                          strApplication = s.strApplication,
                          intApplicationSort = s.intApplicationSort
                      }).OrderBy(s => s.intOrigSort);
            // The query runs against the database here; nothing above it touches the data.
            var result = await menus.ToListAsync();
            // The query projects into an anonymous type and copies into the entity type only after
            // loading, because LINQ to Entities cannot construct a mapped entity type inside a
            // query.
            return result.Select(s => new vyuSMUserRoleMenuLocationMVC
            {
                intMenuID = s.intMenuID,
                strMenuName = s.strMenuName,
                strParent = s.strParent,
                intPatternId = s.intPatternId,
                strFeatureName = s.strFeatureName,
                strLocation = s.strLocation,
                intSort = s.intSort,
                intOrigSort = s.intOrigSort,
                strApplication = s.strApplication,
                intApplicationSort = s.intApplicationSort
            }).ToList();
        }
    }
}
