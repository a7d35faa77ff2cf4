-- Origin (legacy) database schema (GlobalConfigDB), T-SQL: the tables and columns that
-- Helper.GetSummitParameterSettings, CreateSessionID and UpdateOriginUserPassword use.

CREATE TABLE coctlmst (
    coctl_co NVARCHAR(10) NOT NULL PRIMARY KEY,
    coctl_co_name NVARCHAR(50) NULL,
    coctl_co_state NVARCHAR(2) NULL,
    coctl_security_yn NVARCHAR(1) NULL,
    coctl_disp_freq INT NULL,
    coctl_pt NVARCHAR(1) NULL,
    coctl_multi_currency_yn NVARCHAR(1) NULL,
    coctl_base_currency NVARCHAR(3) NULL,
    coctl_ho NVARCHAR(1) NULL
)
GO
CREATE TABLE sspwdmst (
    sspwd_user_id NVARCHAR(16) NOT NULL PRIMARY KEY,
    sspwd_password NVARCHAR(100) NULL,
    sspwd_user_name NVARCHAR(50) NULL,
    sspwd_co NVARCHAR(10) NULL,
    sspwd_batch_no INT NULL,
    sspwd_beg_batch NVARCHAR(10) NULL,
    sspwd_end_batch NVARCHAR(10) NULL,
    sspwd_start_group NVARCHAR(10) NULL,
    sspwd_start_menu NVARCHAR(10) NULL,
    sspwd_printer NVARCHAR(50) NULL,
    sspwd_printer_group NVARCHAR(10) NULL,
    sspwd_cstore_no_9 NVARCHAR(10) NULL,
    sspwd_loc NVARCHAR(10) NULL,
    sspwd_ord_taker NVARCHAR(10) NULL,
    sspwd_hide_cost NVARCHAR(1) NULL,
    sspwd_user_scale_id NVARCHAR(10) NULL,
    sspwd_scale_ivc_yns NVARCHAR(1) NULL,
    sspwd_scale_gui_yn NVARCHAR(1) NULL,
    sspwd_scale_dist_yn NVARCHAR(1) NULL,
    sspwd_eod_edit_only_yn NVARCHAR(1) NULL,
    sspwd_cus_help_ord NVARCHAR(10) NULL,
    sspwd_use_nos_on_menu_yn NVARCHAR(1) NULL,
    sspwd_trace_user_yn NVARCHAR(1) NULL,
    sspwd_hide_other NVARCHAR(1) NULL,
    sspwd_default_scale_id NVARCHAR(10) NULL,
    sspwd_cus_beg_loc_no NVARCHAR(10) NULL,
    sspwd_cus_end_loc_no NVARCHAR(10) NULL,
    sspwd_access_lvl NVARCHAR(10) NULL,
    sspwd_crd_vis NVARCHAR(1) NULL,
    sspwd_user_email NVARCHAR(100) NULL,
    sspwd_lst_password_chg_rv_dt INT NULL,
    sspwd_lst_login_rv_dt INT NULL,
    sspwd_chg_user_id NVARCHAR(16) NULL,
    sspwd_chg_user_rev_dt INT NULL,
    sspwd_high_security NVARCHAR(1) NULL
)
GO
CREATE TABLE ssctlmst (
    ssctl_seq INT NOT NULL PRIMARY KEY,
    ssctl_lisc_name NVARCHAR(50) NULL,
    ssctl_lisc_cd NVARCHAR(10) NULL,
    ssctl_user_trace_ynu NVARCHAR(1) NULL,
    ssctl_release_no NVARCHAR(10) NULL
)
GO
CREATE TABLE ptctlmst (
    ptctl_key INT NOT NULL PRIMARY KEY,
    pt3cf_business_rev_dt INT NULL
)
GO
CREATE TABLE ststomst (
    ststo_alt1_sto_no NVARCHAR(10) NOT NULL PRIMARY KEY,
    ststo_store_name NVARCHAR(50) NULL
)
GO
-- One row per origin session; ssses_key is MAX + 1, set by the inserting statement.
CREATE TABLE sssesmst (
    ssses_key INT NOT NULL PRIMARY KEY,
    ssses_co_id NVARCHAR(10) NULL,
    ssses_co_name NVARCHAR(50) NULL,
    ssses_co_state NVARCHAR(2) NULL,
    ssses_lisc_name NVARCHAR(50) NULL,
    ssses_security_yn NVARCHAR(1) NULL,
    ssses_release_no NVARCHAR(10) NULL,
    ssses_disp_freq INT NULL,
    ssses_user_id NVARCHAR(16) NULL,
    ssses_user_name NVARCHAR(50) NULL,
    ssses_password NVARCHAR(100) NULL,
    ssses_user_trace_ynu NVARCHAR(1) NULL,
    ssses_billing_type NVARCHAR(1) NULL,
    ssses_printer NVARCHAR(50) NULL,
    ssses_batch_no INT NULL,
    ssses_beg_batch NVARCHAR(10) NULL,
    ssses_end_batch NVARCHAR(10) NULL,
    ssses_start_group NVARCHAR(10) NULL,
    ssses_start_menu NVARCHAR(10) NULL,
    ssses_printer_group NVARCHAR(10) NULL,
    ssses_loc NVARCHAR(10) NULL,
    ssses_ord_taker NVARCHAR(10) NULL,
    ssses_hide_cost NVARCHAR(1) NULL,
    ssses_user_scale_id NVARCHAR(10) NULL,
    ssses_scale_ivc_yns NVARCHAR(1) NULL,
    ssses_scale_gui_yn NVARCHAR(1) NULL,
    ssses_scale_dist_yn NVARCHAR(1) NULL,
    ssses_eod_edit_only_yn NVARCHAR(1) NULL,
    ssses_cus_help_ord NVARCHAR(10) NULL,
    ssses_use_nos_on_menu_yn NVARCHAR(1) NULL,
    ssses_trace_user_yn NVARCHAR(1) NULL,
    ssses_hide_other NVARCHAR(1) NULL,
    ssses_default_scale_id NVARCHAR(10) NULL,
    ssses_cus_beg_loc_no NVARCHAR(10) NULL,
    ssses_cus_end_loc_no NVARCHAR(10) NULL,
    ssses_access_lvl NVARCHAR(10) NULL,
    ssses_crd_vis NVARCHAR(1) NULL,
    ssses_multi_currency_yn NVARCHAR(1) NULL,
    ssses_base_currency NVARCHAR(3) NULL,
    ssses_cstore_no_9 NVARCHAR(10) NULL,
    ssses_host_enable NVARCHAR(1) NULL,
    ssses_remote_store_type INT NULL,
    ssses_store_name NVARCHAR(50) NULL,
    ssses_store_no NVARCHAR(10) NULL
)
GO
