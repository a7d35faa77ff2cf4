/*
 * Helpers for the home controller that fetch custom report menus from the i21 API, and that cache
 * company and user preferences on the UserViewModel. A preference is fetched again only when the
 * server reports that the concurrency id stored in a cookie is stale. Each list-based cookie
 * setter reads its list, replaces the entry with a matching key or appends a new one, and writes
 * the whole list back. GetCompanyPreference and GetUserPreference assign the fresh preference
 * before calling their cookie setter, because the setter reads the new concurrency id from it.
 * Licensed modules are filtered for contact roles and configuration, and a license row is seeded
 * from the API when the database holds none.
 */
using braneTra.Common;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace braneTra.Web.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Read once when the type is initialized. Convert.ToBoolean returns false for a missing
        /// key, but a value such as "yes" throws a FormatException during type initialization.
        /// </summary>
        public static bool isAzureADEnabled = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("AzureADEnabled"));

        /// <summary>
        /// Refreshes user.CompanyLocations as a side effect, then asks for the Custom Reports menus
        /// visible at the user's current location. user.CurrentCompanyLocation must therefore be
        /// non-null.
        /// </summary>
        private async Task<List<vyuSMUserRoleMenuLocationMVC>> GetMenusByLocation(UserViewModel user)
        {
            var parentMenuId = "955FF55A-CA82-419C-95C7-D3F68CA08BAD"; //Custom Reports
            user.CompanyLocations = await GetCompanyLocations(null, user);
            var query = "i21/api/metafield/getnewreportscustommenus?ParentMenuId={0}&strModuleName={1}&intEntityId={2}&intEntityUserSecurityID={3}&intCompanyLocationId={4}";
            // Placeholders are filled in this order: {0} parent menu, {1} the "Reports" module,
            // {2} and {3} both set to EntityId, and {4} the current location id.
            var menus = await Security.RequestAsync<List<vyuSMUserRoleMenuLocationMVC>>(RequestType.GET, string.Format(query, parentMenuId, "Reports", user.EntityId, user.EntityId, user.CurrentCompanyLocation.intCompanyLocationId), null, user.token, true);
            return menus;
        }

         /// <summary>
         /// Same parent menu and module as GetMenusByLocation, but filtered by the user's role id
         /// instead of a location, and the company locations are not refreshed.
         /// </summary>
         private async Task<List<vyuSMUserRoleMenuSubRoleMVC>> GetMenusByRole(UserViewModel user)
         {
             var parentMenuId = "955FF55A-CA82-419C-95C7-D3F68CA08BAD";  //Custom Reports
             var query = "i21/api/metafield/getnewreportscustommenurole?ParentMenuId={0}&strModuleName={1}&intEntityId={2}&intUserRoleId={3}";
             var menus = await Security.RequestAsync<List<vyuSMUserRoleMenuSubRoleMVC>>(RequestType.GET, string.Format(query, parentMenuId, "Reports", user.EntityId, user.intUserRoleId), null, user.token, true);
             return menus;
         }

        /// <summary>
        /// Returns true, meaning "fetch again", when the cookie has no entry for this EntityId and
        /// Company, so the first visit always loads. Otherwise the server decides whether the
        /// stored id is out of date.
        /// </summary>
        private async Task<bool> IsCompanyPreferenceConcurrencyUpdated(tblEMEntityCredential entity, UserViewModel user)
        {
            var compPrefConcurrencyList = Security.GetCookieValue<List<ConcurrencyViewModel>>("CompanyPrefConcurrency");
            if (compPrefConcurrencyList.Exists(co => co.EntityId == user.EntityId && co.Company == user.Company))
            {
                // Find uses the same predicate that Exists just matched, so it returns the entry
                // found above.
                var isUpdated = await Security.RequestAsync<bool>(RequestType.GET, string.Format("i21/api/CompanyPreference/IsConcurrencyUpdated?intConcurrencyId={0}", 
                    compPrefConcurrencyList.Find(co => co.EntityId == user.EntityId && co.Company == user.Company).ConcurrencyId), null, user.token, true);
                return isUpdated;
            }
            return true;
        }

        private async Task<CompanyPreferenceViewModel> GetCompanyPreference(tblEMEntityCredential entity, UserViewModel user)
        {
            // Retrive company preference if only intConcurrencyId has been updated.
            if (!await IsCompanyPreferenceConcurrencyUpdated(entity, user))
            {
                // The cached preference on the user object is returned without any request.
                return user.CompanyPreference;
            }

            // Must be assigned before the cookie is written, because
            // setCompanyPreferenceConcurrencyCookie reads intPreferenceConcurrencyId from this
            // object.
            user.CompanyPreference = await Security.RequestAsync<CompanyPreferenceViewModel>(RequestType.GET, "i21/api/CompanyPreference/GetCompanyPreference", null, user.token, true);
            setCompanyPreferenceConcurrencyCookie(user);
            return user.CompanyPreference;
        }

        /// <summary>
        /// Same pattern as the company check, except that the server call also receives the entity
        /// id alongside the stored concurrency id.
        /// </summary>
        private async Task<bool> IsUserPreferenceUpdated(tblEMEntityCredential entity, UserViewModel user)
        {
            var userPrefConcurrencyList = Security.GetCookieValue<List<ConcurrencyViewModel>>("UserPrefConcurrency");
            if (userPrefConcurrencyList.Exists(co => co.EntityId == user.EntityId && co.Company == user.Company))
            {
                var isUpdated = await Security.RequestAsync<bool>(RequestType.GET, string.Format("i21/api/UserPreference/GetIsConcurrencyUpdated?intEntityId={0}&intConcurrencyId={1}", user.EntityId,
                    userPrefConcurrencyList.Find(co => co.EntityId == user.EntityId && co.Company == user.Company).ConcurrencyId), null, user.token, true);
                return isUpdated;
            }
            return true;
        }

        private async Task<UserPreferenceViewModel> GetUserPreference(tblEMEntityCredential entity, UserViewModel user)
        {
            // Retrive user preference if only intConcurrencyId has been updated.
            if (!await IsUserPreferenceUpdated(entity, user))
            {
                return user.UserPreference;
            }

            user.UserPreference = await Security.RequestAsync<UserPreferenceViewModel>(RequestType.GET, string.Format("i21/api/UserPreference/GetUserPreference?intEntityUserSecurityId={0}", user.EntityId), null, user.token, true);
            // Stores the id of the preference just loaded, so the next call can skip the fetch
            // until the server reports a change.
            setUserPreferenceConcurrencyCookie(user);
            return user.UserPreference;
        }

        /// <summary>
        /// Snapshots the user's concurrency and grid layout ids. The key is EntityId, Company and
        /// location, so one user and company can hold one entry per location. Example: with entries
        /// (5,"A",1) and (5,"A",2), user 5 of company A at location 2 replaces only the second
        /// entry. A caller-supplied list takes the place of the cookie read.
        /// </summary>
        private void setConcurrencyCookie(UserViewModel user, List<ConcurrencyViewModel> concurrencyList = null)
        {
            ConcurrencyViewModel concurrencyModel = new ConcurrencyViewModel()
            {
                EntityId = user.EntityId,
                Company = user.Company,
                CompanyLocation = user.CurrentCompanyLocation.intCompanyLocationId,
                ConcurrencyId = user.ConcurrencyId,
                GridLayoutConcurrencyId = user.GridLayoutConcurrencyId,
                CompanyGricLayoutConcurrencyId = user.CompanyGridLayoutConcurrencyId,
                GridLayoutVersion = user.GridLayoutVersion
            };

            if (concurrencyList == null)
            {
                concurrencyList = Security.GetCookieValue<List<ConcurrencyViewModel>>("Concurrency");
            }

            // On an empty list, the else path would also end with the single new entry, so both
            // branches produce the same contents here.
            if (concurrencyList.Count == 0)
            {
                concurrencyList = new List<ConcurrencyViewModel>() { concurrencyModel };
            } else
            {
                int index = concurrencyList.FindIndex(co => co.EntityId == user.EntityId && co.Company == user.Company && co.CompanyLocation == user.CurrentCompanyLocation.intCompanyLocationId);

                if (index > -1) concurrencyList[index] = concurrencyModel;
                else concurrencyList.Add(concurrencyModel);
            }

            Security.SetCookieValue<object>("Concurrency", concurrencyList);
        }

        /// <summary>
        /// Keyed only by EntityId and Company. user.CompanyPreference must be loaded, or reading
        /// intPreferenceConcurrencyId throws.
        /// </summary>
        private void setCompanyPreferenceConcurrencyCookie(UserViewModel user)
        {
            var compPrefConcurrencyList = Security.GetCookieValue<List<ConcurrencyViewModel>>("CompanyPrefConcurrency");
            ConcurrencyViewModel concurrencyModel = new ConcurrencyViewModel()
            {
                EntityId = user.EntityId,
                Company = user.Company,
                ConcurrencyId = user.CompanyPreference.intPreferenceConcurrencyId
            };

            // Check if EntityId + Company pair already exists.
            if (compPrefConcurrencyList.Count == 0)
            {
                compPrefConcurrencyList = new List<ConcurrencyViewModel>() { concurrencyModel };
            }
            else
            {
                int index = compPrefConcurrencyList.FindIndex(co => co.EntityId == user.EntityId && co.Company == user.Company);

                if (index > -1) compPrefConcurrencyList[index] = concurrencyModel;
                else compPrefConcurrencyList.Add(concurrencyModel);
            }

            Security.SetCookieValue<object>("CompanyPrefConcurrency", compPrefConcurrencyList);
        }

        private void setUserPreferenceConcurrencyCookie(UserViewModel user)
        {
            var userPrefConcurrencyList = Security.GetCookieValue<List<ConcurrencyViewModel>>("UserPrefConcurrency");
            ConcurrencyViewModel concurrencyModel = new ConcurrencyViewModel()
            {
                EntityId = user.EntityId,
                Company = user.Company,
                ConcurrencyId = user.UserPreference != null ? user.UserPreference.intConcurrencyId : -1
            };

            // Check if EntityId + Company pair already exists.
            if (userPrefConcurrencyList.Count == 0)
            {
                userPrefConcurrencyList = new List<ConcurrencyViewModel>() { concurrencyModel };
            }
            else
            {
                int index = userPrefConcurrencyList.FindIndex(co => co.EntityId == user.EntityId && co.Company == user.Company);

                if (index > -1) userPrefConcurrencyList[index] = concurrencyModel;
                else userPrefConcurrencyList.Add(concurrencyModel);
            }

            Security.SetCookieValue<object>("UserPrefConcurrency", userPrefConcurrencyList);
        }

        /// <summary>
        /// Remembers one location per EntityId and Company pair, unlike the Concurrency cookie,
        /// which keys by location as well. Only the three key and location fields are copied into
        /// the stored object.
        /// </summary>
        private void setCurrentCompanyLocation(CurrentCompanyLocationVM model)
        {
            var currentCompanyLocations = Security.GetCookieValue<List<CurrentCompanyLocationVM>>("CurrentCompanyLocations");
            CurrentCompanyLocationVM locationModel = new CurrentCompanyLocationVM()
            {
                EntityId = model.EntityId,
                Company = model.Company,
                CompanyLocation = model.CompanyLocation,
            };

            // Check if EntityId + Company pair already exists.
            if (currentCompanyLocations.Count == 0)
            {
                currentCompanyLocations = new List<CurrentCompanyLocationVM>() { locationModel };
            }
            else
            {
                int index = currentCompanyLocations.FindIndex(co => co.EntityId == model.EntityId && co.Company == model.Company);

                if (index > -1) currentCompanyLocations[index] = locationModel;
                else currentCompanyLocations.Add(locationModel);
            }

            Security.SetCookieValue<object>("CurrentCompanyLocations", currentCompanyLocations);
        }

        /// <summary>
        /// Writes the id and name as two separate plain cookies, with no user or company key, so
        /// the latest call overwrites them for the browser.
        /// </summary>
        private void setCurrentCompanyLocation(CompanyLocationViewModel companyLocation)
        {
            Security.SetCookieValue("CurrentCompanyLocationId", companyLocation.intCompanyLocationId.ToString());
            Security.SetCookieValue("CurrentCompanyLocationName", companyLocation.strLocationName);
        }

        /// <summary>
        /// Copies the user's own location into CurrentCompanyLocation only when permissions are
        /// applied. A null location id becomes 0. CurrentCompanyLocation must already exist.
        /// </summary>
        private void setCurrentCompanyLocation(UserViewModel user)
        {
            if (user.WithPermissionsApplied)
            {
                user.CurrentCompanyLocation.intCompanyLocationId = user.intCompanyLocationId.HasValue ? user.intCompanyLocationId.Value : 0;
                user.CurrentCompanyLocation.strLocationName = user.strLocationName;
            }
        }

        /// <summary>
        /// Resolved from the current request's OWIN context on every access, so it is only valid
        /// during a request.
        /// </summary>
        private Microsoft.Owin.Security.IAuthenticationManager AuthenticationManager
        {
            get
            {
                return HttpContext.GetOwinContext().Authentication;
            }
        }

        /// <summary>
        /// Returns the module names held by a new i21License instance, or an empty list when its
        /// lstModules is null.
        /// </summary>
        private IEnumerable<string> GetAvailableModules()
        {
            var model = new i21License();
            if (model.lstModules != null)
            {
                return model.lstModules.ToArray();
            }
            return new List<string>();
        }

        /// <summary>
        /// True when a role row with this id has the type "Contact Admin" or "Contact". An unknown
        /// id gives false. Entity Framework translates the array Contains into an IN condition.
        /// </summary>
        private async Task<bool> IsContact(int userRoleId)
        {
            var contactRoles = new string[] { "Contact Admin", "Contact" };
            var query = await _db.GetQuery<tblSMUserRole>()
                .FirstOrDefaultAsync(ur => ur.intUserRoleID == userRoleId && contactRoles.Contains(ur.strRoleType));

            return query != null;
        }

        /// <summary>
        /// The filters are deferred Where calls, so they run when the caller enumerates the result.
        /// Example: a contact with EnableNewReports set to false and modules ["Contract
        /// Management","Financial Reporting","Payroll"] ends up with ["Contract Management"].
        /// </summary>
        public async Task<IEnumerable<string>> ExcludeModuleByEntityType(IEnumerable<string> availableModules, int roleId)
        {
            // Contacts keep only modules whose name is exactly one of these two.
            if (await IsContact(roleId))
                availableModules = availableModules.Where(x => new[] { "Contract Management", "Financial Reporting" }.Contains(x));

            // A missing setting converts to false, which hides the new financial reports.
            if (!Convert.ToBoolean(ConfigurationManager.AppSettings.Get("EnableNewReports")))
            {
                // Substring match, so any module whose name contains "Financial Reporting" is
                // removed.
                availableModules = availableModules.Where(x => !x.Contains("Financial Reporting"));
            }

            return availableModules;
        }

        /// <summary>
        /// Seeds the license table only when it is empty, copying the first license returned by the
        /// API and adding one child row per module name.
        /// </summary>
        public async Task PopulateLicenseModule(tblEMEntityCredential entity, UserViewModel user)
        {
            // Any exception, including an empty API result that leaves getFirst null, ends the
            // method without surfacing an error to the caller.
            try
            {
                var license = await _db.GetQuery<tblSMLicense>().FirstOrDefaultAsync();
                if (license == null)
                {
                    var i21api_license = await GetLicenseInfo(entity, user);
                    var getFirst = i21api_license.FirstOrDefault();
                    license = new tblSMLicense
                    {
                        strCustomer = getFirst.strCustomer,
                        strCompanyId = getFirst.strCompanyId,
                        strDescription = getFirst.strDescription,
                        intNumberOfUser = getFirst.intNumberOfUsers,
                        intNumberOfAdmin = getFirst.intNumberOfAdmin,
                        intMaxStores = getFirst.intMaxStores,
                        intMaxConsignmentStores = getFirst.intMaxConsignmentStores,
                        dtmLicenseExpiration = getFirst.dtmLicenseExpiration,
                        dtmSupportExpiration = getFirst.dtmSupportExpiration,
                        strUniqueId = getFirst.strUniqueId
                    };

                    foreach (var module in getFirst.lstModules)
                    {
                        license.tblSMLicenseModules.Add(new tblSMLicenseModule
                        {
                            strModuleName = module
                        });
                    }

                    // AddNew queues the license together with its module rows, and Save writes
                    // them in one call.
                    _db.AddNew(license);
                    _db.Save();

                }
            }
            catch (Exception)
            {
            }
        }
    }
}
