/*
 * Plain data shapes used by the home page: concurrency entries, the current company location,
 * token and sign-in server responses, menu entries and menu rows, and company and user preference
 * rows. None holds logic or attributes. Binding and serialization therefore match these property
 * names exactly as spelled, and renaming one changes the field it reads or writes.
 */
using System.Collections.Generic;

namespace braneTra.Web.Models
{
    /// <summary>One entry of the Concurrency, CompanyPrefConcurrency and UserPrefConcurrency cookie lists.</summary>
    public class ConcurrencyViewModel
    {
        public int EntityId { get; set; }
        public string Company { get; set; }
        public int CompanyLocation { get; set; }
        public int ConcurrencyId { get; set; }
        public int GridLayoutConcurrencyId { get; set; }
        public int CompanyGricLayoutConcurrencyId { get; set; }
        /// <summary>
        /// Nullable, unlike the other ids, so an entry may carry no grid layout version.
        /// </summary>
        public int? GridLayoutVersion { get; set; }
    }

    public class CurrentCompanyLocationVM
    {
        public int EntityId { get; set; }
        public string Company { get; set; }
        public int CompanyLocation { get; set; }
    }

    public class HubspotTokenViewModel
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        /// <summary>
        /// expires_in is an int here but a string in IdSrvAuthenticationProperties, so values
        /// cannot be copied between the two types without conversion.
        /// </summary>
        public int expires_in { get; set; }
    }

    /// <summary>The fields the sign-in server posts back to the site (response_mode form_post).</summary>
    public class IdSrvAuthenticationProperties
    {
        public string id_token { get; set; }
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string scope { get; set; }
        public string state { get; set; }
    }

    /// <summary>A menu entry as the home page script reads it: k children, pid parent id.</summary>
    public class MenuViewModel
    {
        /// <summary>
        /// k holds entries of the same type, so a menu is a tree whose depth the type does not
        /// limit. No constructor fills k, so it is null unless set.
        /// </summary>
        public List<MenuViewModel> k { get; set; }
        public string c { get; set; }
        public string n { get; set; }
        public string m { get; set; }
        public string t { get; set; }
        public string l { get; set; }
        public string o { get; set; }
        public int mid { get; set; }
        public int pid { get; set; }
    }

    public class HomeMenuViewModel
    {
        public int intMenuId { get; set; }
        public string strMenuName { get; set; }
        public string strCommand { get; set; }
        public int intSort { get; set; }
    }

    public class CompanyPreferenceViewModel
    {
        public int intPreferenceConcurrencyId { get; set; }
        public string strIDPSasURI { get; set; }
        public string strIDPEndpointURI { get; set; }
        public string strIDPApiKey { get; set; }
        public string strAzureApplicationInsightsInstrumentationKey { get; set; }
    }

    public class UserPreferenceViewModel
    {
        /// <summary>
        /// Only the concurrency id of the user preferences is carried.
        /// </summary>
        public int intConcurrencyId { get; set; }
    }
}
