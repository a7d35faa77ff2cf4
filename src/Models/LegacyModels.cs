/*
 * Two data holders for the origin system. CobolParameter carries a user's session values as flat
 * properties, and LegacyCompany carries the settings of an origin server database. Neither has
 * behavior, validation or attributes; callers fill and read the properties directly. Most fields
 * are strings, so values that look like flags, numbers or ranges are kept as text and any parsing
 * is left to the code that reads them.
 */
using System;

namespace braneTra.Web.Models
{
    /// <summary>The origin (legacy) session parameters of a user, read from the origin tables.</summary>
    public class CobolParameter
    {
        /// <summary>
        /// Value-type properties such as this flag, the business date and the two int fields
        /// default to false, DateTime.MinValue and 0 when not set, so an unset value cannot be told
        /// from one set to those values.
        /// </summary>
        public bool IsLegacyUserExists { get; set; }
        public bool COCTL_HO { get; set; }
        public DateTime PetroBusinessDate { get; set; }
        public int ssses_batch_no { get; set; }
        public int ssses_disp_freq { get; set; }
        /// <summary>
        /// String fields start as null, so an unset string reads as null rather than empty.
        /// </summary>
        public string AcuAlias { get; set; }
        public string AcuPath { get; set; }
        public string AcuServerVersion { get; set; }
        public string COCTMaster { get; set; }
        public string CTLMaster { get; set; }
        public string CompanyName { get; set; }
        public string DrilldownAlias { get; set; }
        public string TMAlias { get; set; }
        public string UserDefaultStoreNo { get; set; }
        public string UserDetails { get; set; }
        public string ssses_access_lvl { get; set; }
        public string ssses_base_currency { get; set; }
        public string ssses_beg_batch { get; set; }
        public string ssses_billing_type { get; set; }
        public string ssses_co_id { get; set; }
        public string ssses_co_name { get; set; }
        public string ssses_co_state { get; set; }
        public string ssses_crd_vis { get; set; }
        public string ssses_cstore_no_9 { get; set; }
        public string ssses_cus_beg_loc_no { get; set; }
        public string ssses_cus_end_loc_no { get; set; }
        public string ssses_cus_help_ord { get; set; }
        public string ssses_default_scale_id { get; set; }
        public string ssses_end_batch { get; set; }
        public string ssses_eod_edit_only_yn { get; set; }
        public string ssses_hide_cost { get; set; }
        public string ssses_hide_other { get; set; }
        public string ssses_host_enable { get; set; }
        public string ssses_lisc_name { get; set; }
        public string ssses_loc { get; set; }
        public string ssses_multi_currency_yn { get; set; }
        public string ssses_ord_taker { get; set; }
        public string ssses_password { get; set; }
        public string ssses_printer { get; set; }
        public string ssses_printer_group { get; set; }
        public string ssses_release_no { get; set; }
        public string ssses_scale_dist_yn { get; set; }
        public string ssses_scale_gui_yn { get; set; }
        public string ssses_scale_ivc_yns { get; set; }
        public string ssses_security_yn { get; set; }
        public string ssses_start_group { get; set; }
        public string ssses_start_menu { get; set; }
        public string ssses_store_name { get; set; }
        public string ssses_store_no { get; set; }
        public string ssses_trace_user_yn { get; set; }
        public string ssses_use_nos_on_menu_yn { get; set; }
        public string ssses_user_id { get; set; }
        public string ssses_user_name { get; set; }
        public string ssses_user_scale_id { get; set; }
        public string ssses_user_trace_ynu { get; set; }
    }

    /// <summary>The origin server settings (Computer, Alias, TMAlias, DrilldownAlias, AcuServerVersion).</summary>
    public class LegacyCompany
    {
        /// <summary>
        /// Five plain strings with no defaults; a LegacyCompany made without setting them holds
        /// nulls throughout.
        /// </summary>
        public string strServerInstance { get; set; }
        public string strDatabase { get; set; }
        public string strUserName { get; set; }
        public string strPassword { get; set; }
        public string strCompanyName { get; set; }
    }
}
