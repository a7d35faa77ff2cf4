/*
 * Provides the web tier's sign-in and session support. It queries per-company SQL Server databases
 * named by connection string, builds a UserViewModel for the signed-in identity, links that user
 * to the Origin tables when integration is on, and issues or rewrites OWIN bearer tokens. Most
 * queries use the connection string named by Security.GetCompanyName(), while Origin users and
 * sessions live in GlobalConfigDB. Request, response and the identity managers fall back to the
 * current HttpContext and OWIN context, so the class expects to run inside a request. GetUserInfo
 * fills the model that the token methods later read.
 */
using braneTra.Common;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using Google.Authenticator;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Helpers;
using System.Security.Claims;
using Gibraltar.Agent;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Globalization;
using System.Reflection;
using System.Net.Mail;
using Microsoft.Owin.Security.Provider;

namespace braneTra.Web
{
    /// <summary>
    /// Owns one GCERepository for its lifetime, so callers should dispose it to release that
    /// repository.
    /// </summary>
    public class Helper : IDisposable
    {
        /// <summary>
        /// Per-application cookie name built in the constructor, so apps hosted under different
        /// virtual paths on one server get different names.
        /// </summary>
        public string CookieName;
        private HttpRequest _request;
        private HttpResponse _response;
        private ApplicationSignInManager _signInManager;
        private ApplicationUserManager _userManager;
        private IRepository _db;
        /// <summary>
        /// Cache for MultiCompanyId; it stays null until the property is first read, and after that
        /// the database is not queried again by this instance.
        /// </summary>
        private int? _multiCompanyId;

        /// <summary>
        /// Creates a repository on demand, but the constructor already assigns one, so this branch
        /// matters only if _db is later reset to null.
        /// </summary>
        private IRepository Db
        {
            get
            {
                if(_db == null)
                {
                    _db = new GCERepository();
                }
                return _db;
            }
        }
        /// <summary>
        /// Returns an injected request when one was set, otherwise the current HttpContext request;
        /// outside a request HttpContext.Current is null and reading this throws.
        /// </summary>
        private HttpRequest Request
        {
            get
            {
                return _request ?? HttpContext.Current.Request;
            }
            set
            {
                _request = value;
            }
        }
        /// <summary>
        /// Same fallback as Request, applied to the response.
        /// </summary>
        private HttpResponse Response
        {
            get
            {
                return _response ?? HttpContext.Current.Response;
            }
            set
            {
                _response = value;
            }
        }
        /// <summary>
        /// Resolved from the OWIN context on every read unless set explicitly; the getter never
        /// stores the resolved manager in _signInManager.
        /// </summary>
        private ApplicationSignInManager SignInManager
        {
            get
            {
                return _signInManager ?? HttpContext.Current.GetOwinContext().Get<ApplicationSignInManager>();
            }
            set
            {
                _signInManager = value;
            }
        }
        /// <summary>
        /// Same fallback as SignInManager; RegisterLogin, GetUserInfo and the token methods use it
        /// to load ApplicationUser records.
        /// </summary>
        private ApplicationUserManager UserManager
        {
            get
            {
                return _userManager ?? HttpContext.Current.GetOwinContext().GetUserManager<ApplicationUserManager>();
            }
            set
            {
                _userManager = value;
            }
        }
        /// <summary>
        /// The first read calls Security.GetMultiCompanyIdFromDb and caches the result, and later
        /// reads return the cached value; the setter lets a caller skip that query.
        /// </summary>
        private int MultiCompanyId
        {
            get
            {
                if (_multiCompanyId.HasValue) return _multiCompanyId.Value;
                _multiCompanyId = Security.GetMultiCompanyIdFromDb();
                return _multiCompanyId.Value;
            }
            set
            {
                _multiCompanyId = value;
            }
        }

        public Helper()
        {
            var pattern = new System.Text.RegularExpressions.Regex(@"[^\w]+");
            // Lowercases the path and replaces each run of non-word characters with one
            // underscore. An ApplicationPath of "/My-App" gives "_my_app" and so a CookieName of
            // "i21_my_app", while the root path "/" gives "i21_".
            CookieName = "i21" + pattern.Replace(Request.ApplicationPath.ToLower(), "_");
            // Assigned eagerly so Dispose can call _db.Dispose without a null check.
            _db = new GCERepository();
        }

        /// <summary>
        /// Treats every configured connection string except the system ones excluded below as one
        /// company, and reads that company's name, logo and global-logo flag from its database. The
        /// method has no await, so all queries run synchronously before the returned task
        /// completes. A company database whose queries fail still appears in the list with default
        /// values, because ExecuteScalar logs the error and returns default.
        /// </summary>
        public async Task<List<Company>> GetCompanyList()
        {
            List<Company> companies = new List<Company>();
            ConnectionStringSettingsCollection connSettings = ConfigurationManager.ConnectionStrings;

            // Names are compared after lowercasing, so "GlobalConfigDB" or "Hangfire" in
            // configuration are excluded whatever their case.
            string[] excludeNames = new[] { "globalconfigdb", "localsqlserver", "localmysqlserver", "systemmanagercontext", "hangfire" };
            foreach (ConnectionStringSettings conn in connSettings)
            {
                if (excludeNames.Contains(conn.Name.ToLower())) continue;

                string name = GetCompanyName(conn.Name);
                // A NULL logo column cannot be cast to byte[]; ExecuteScalar catches that and
                // returns null, which leaves Logo null below.
                byte[] logoBytes = ExecuteScalar<byte[]>(conn.Name, "SELECT imgCompanyLogo FROM tblSMCompanySetup", null);
                // A NULL column or an empty table yields false for the same reason.
                bool isGlobalLogo = ExecuteScalar<bool>(conn.Name, "SELECT ysnGlobalLogo FROM tblSMCompanySetup", null);
                companies.Add(new Company
                {
                    Id = conn.Name,
                    Name = name,
                    Logo = logoBytes != null ? Convert.ToBase64String(logoBytes) : null,
                    isGlobal = isGlobalLogo
                });
            }

            // Sorted by connection string name, not by display name.
            return companies.OrderBy(c => c.Id).ToList();
        }

        /// <summary>
        /// Builds a display name from tblSMCompanySetup and the environment type in
        /// tblSMCompanyPreference. "Production" adds nothing, "Other" adds " (Non-Production)",
        /// "Test" adds " (Test Company)", and any other value is appended in parentheses, so "Acme"
        /// with "Demo" becomes "Acme (Demo)". A missing environment reads as an empty string, which
        /// is not "Production", so "Acme" becomes "Acme ()". An empty company name gets no suffix.
        /// </summary>
        private string GetCompanyName(string companyKey)
        {
            var name = ExecuteScalar<string>(companyKey, "SELECT strCompanyName FROM tblSMCompanySetup", null);
            var companyName = name != null ? name.ToString().Trim() : string.Empty;
            var env = ExecuteScalar<string>(companyKey, "SELECT strEnvironmentType FROM tblSMCompanyPreference", null);
            var environment = env != null ? env.ToString() : string.Empty;

            if (!string.IsNullOrEmpty(companyName))
                companyName += environment == "Other" ? " (Non-Production)" : environment == "Test" ? " (Test Company)" : (environment != "Production" ? " (" + environment + ")" : string.Empty);

            return companyName;
        }

        /// <summary>
        /// Returns the lowest intEntityId among admin rows of tblSMUserSecurity in the given
        /// company database, or null when there is no admin or the query fails.
        /// </summary>
        public int? GetFirstAdmin(string companyKey)
        {
            return ExecuteScalar<int?>(companyKey, @"
                SELECT TOP 1 intEntityId FROM tblSMUserSecurity
                WHERE ysnAdmin = 1
                ORDER BY intEntityId
            ");
        }

        /// <summary>
        /// Returns 1 when dbo.tblEMEntity exists in the company database and null otherwise, which
        /// lets callers tell apart databases with and without that table.
        /// </summary>
        public int? Hasi21Tables(string companyKey) // this function is use for SMI need.
        {
            return ExecuteScalar<int?>(companyKey, @"
                SELECT TOP 1 1 FROM INFORMATION_SCHEMA.TABLES  WHERE TABLE_SCHEMA = 'dbo' AND  TABLE_NAME = 'tblEMEntity'
            ");
        }

        /// <summary>
        /// Opens a fresh connection from the connection string named id, runs the query and casts
        /// the first column of the first row to T. Any failure while opening, executing or casting
        /// is logged and default(T) is returned, so callers get null, false or 0 rather than an
        /// exception. The connection string lookup runs before the try, so an unknown id throws to
        /// the caller.
        /// </summary>
        public T ExecuteScalar<T>(string id, string queryStr, SqlParameter[] parameters = null)
        {
            T result = default(T);

            // context timeout causes error, bypass it by using connection
            SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[id].ConnectionString);
            SqlCommand cmd = new SqlCommand(queryStr, conn);

            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }

            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                // A NULL column arrives as DBNull and fails the cast to string or byte[], giving
                // null. No rows gives a null result, which becomes null for reference and nullable
                // types but fails for bool or int, giving false or 0.
                result = (T)cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                // Logs the connection name and query text, so the failing company database can be
                // identified.
                Log.Error(ex, "Helper.ExecuteScalar", "Connection Opening or ExecuteScalar Error", "Exception Part", new object[] { id, queryStr });
            }
            finally
            {
                // Runs whether or not the query succeeded, so the connection is released on every
                // path.
                conn.Close();
                conn.Dispose();
                cmd.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Handles the connection the same way as ExecuteScalar and returns whether the statement
        /// reported a nonzero row count. A failure is logged and returns false, and so does a
        /// statement that affects no rows. The -1 that SQL Server reports when row counting is off
        /// also counts as success.
        /// </summary>
        public bool ExecuteNonQuery(string id, string queryStr, SqlParameter[] parameters = null)
        {
            int result = 0;
            SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[id].ConnectionString);
            SqlCommand cmd = new SqlCommand(queryStr, conn);

            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }

            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                result = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Helper.ExecuteNonQuery", "Connection Opening or ExecuteNonQuery Error", "Exception Part", new object[] { id, queryStr, parameters });
            }
            finally
            {
                conn.Close();
                conn.Dispose();
                cmd.Dispose();
            }

            return result != 0;
        }

        /// <summary>
        /// Replaces the {{columns}} placeholder with the column names joined by ", " and returns
        /// one dictionary per row, keyed by those names. For columns a and b, "SELECT {{columns}}
        /// FROM t" becomes "SELECT a, b FROM t". Database NULLs are stored as DBNull.Value. On
        /// error the failure is logged and the rows read so far are returned.
        /// </summary>
        public IList<IDictionary<string, object>> ExecuteReader(string id, string queryStr, string[] columns, SqlParameter[] parameters = null)
        {
            IList<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
            using (SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[id].ConnectionString))
            {
                // Each name must also match a column the reader returns, because the rows are read
                // back by these same names below.
                queryStr = queryStr.Replace("{{columns}}", string.Join(", ",columns));
                SqlCommand cmd = new SqlCommand(queryStr, conn);

                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                try
                {
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }

                    using (SqlDataReader read = cmd.ExecuteReader())
                    {
                        while (read.Read())
                        {
                            Dictionary<string, object> _rowData = new Dictionary<string, object>();
                            foreach(string val in columns) {
                                // A name missing from the result set throws here; the catch logs
                                // it and returns the rows collected up to that point.
                                _rowData.Add(val, read[val]);
                            }
                            result.Add(_rowData);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Helper.ExecuteReader", "Connection Opening or ExecuteReader Error", "Exception Part", new object[] { id, queryStr, columns, parameters });
                }
            }

            return result;
        }

        /// <summary>
        /// Joins user name, password, company key and the entity id twice with colons, then
        /// Base64-encodes the ASCII bytes. User "bob", password "pw", company "CO1" and id 7 give
        /// the Base64 of "bob:pw:CO1:7:7". Characters outside ASCII become "?" before encoding.
        /// </summary>
        public string CreateAuthorizationToken(tblEMEntityCredential entity)
        {
            var company = Security.GetCompanyName();

            var clearText = string.Format("{0}:{1}:{2}:{3}:{4}", entity.strUserName, entity.strPassword, company, entity.intEntityId, entity.intEntityId);
            var clearTextBytes = System.Text.Encoding.ASCII.GetBytes(clearText);
            return System.Convert.ToBase64String(clearTextBytes);
        }

        /// <summary>
        /// Uses the same layout as the other overload, but takes the password from
        /// GetAuthenticatedUserPassword, which returns "Z" when there is no request or the
        /// signed-in user cannot be found.
        /// </summary>
        public async Task<string> CreateAuthorizationToken(UserViewModel userVM)
        {
            var company = Security.GetCompanyName();

            string password = await GetAuthenticatedUserPassword();
            var clearText = string.Format("{0}:{1}:{2}:{3}:{4}", userVM.strUserName, password, company, userVM.EntityId, userVM.EntityId);
            var clearTextBytes = System.Text.Encoding.ASCII.GetBytes(clearText);
            return System.Convert.ToBase64String(clearTextBytes);
        }


        /// <summary>
        /// Sends a plain-text message through a fixed SMTP host on port 2525 over SSL; send
        /// failures throw to the caller.
        /// </summary>
        public void SendFakeEmail(string from, string to, string subject, string body)
        {
            var _SmtpClient = new SmtpClient("smtp.mailtrap.io", 2525);
            _SmtpClient.Credentials = new NetworkCredential("MAILTRAP_USERNAME", "MAILTRAP_PASSWORD");
            _SmtpClient.EnableSsl = true;

            _SmtpClient.Send(from, to, subject, body);
        }

        /// <summary>
        /// Matches the token from the user's TfaToken cookie entry against the user's
        /// TrustedComputer records and accepts one whose expiration date is today or later in UTC.
        /// Only the date part is compared, so a record stays valid for the whole of its expiry day
        /// whatever its time. Any exception yields null.
        /// </summary>
        public ApplicationUserTrustedComputer GetTrustedComputer(ApplicationUser user)
        {
            // The token is an empty string when no cookie entry matches this user and company.
            var token = GetUserTFATokenCookie(user);

            // Get the token and check if it's on valid date
            ApplicationUserTrustedComputer result = null;
            try
            {
                result = user.TrustedComputer.FirstOrDefault(t => t.strToken == token && t.dtmTokenExpiration.Date >= DateTime.UtcNow.Date);
            }
            catch { }

            return result;
        }

        /// <summary>
        /// The TfaToken cookie holds a list of entries, each tied to an entity id and a company
        /// key. A missing cookie or the lack of a matching entry makes the Token access throw, and
        /// the empty catch turns that into an empty string.
        /// </summary>
        public string GetUserTFATokenCookie(ApplicationUser user)
        {
            // Get trusted token from cookie
            var tfaCookies = Security.GetCookieValue<List<TfaCookieViewModel>>("TfaToken");

            // Check if token/trusted computer exists for this user
            var result = string.Empty;
            try
            {
                result = tfaCookies.FirstOrDefault(t => t.EntityId == user.Id && t.Company == Security.GetCompanyName()).Token;
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Appends a login record with the given status and the current UTC time to the user's
        /// LoginInfo, then saves the user through the user manager. Null users and users without a
        /// Security record, which GetUserInfo treats as contacts, are not recorded and get
        /// IdentityResult.Success.
        /// </summary>
        public async Task<IdentityResult> RegisterLogin(ApplicationUser user, string status)
        {
            if (user == null || user.Security == null)
            {
                return IdentityResult.Success;
            }

            user.LoginInfo.Add(new ApplicationUserLoginInfo
            {
                strResult = status,
                dtmDate = DateTime.UtcNow
            });

            return await this.UserManager.UpdateAsync(user);
        }

        /// <summary>
        /// Reports whether a GlobalConfigDB connection string exists and a connection to it opens;
        /// any failure to open returns false instead of throwing.
        /// </summary>
        public async Task<bool> IsOriginAvailable()
        {
            var connection = System.Configuration.ConfigurationManager.ConnectionStrings["GlobalConfigDB"];
            if (connection == null) {
                return false;
            }
            var exists = false;
            DbConnection db = new SqlConnection(connection.ConnectionString);

            try
            {
                await db.OpenAsync();
                exists = true;
            }
            catch (Exception e)
            {
                exists = false;
            }
            finally
            {
                db.Close();
            }

            return exists;
        }

        /// <summary>
        /// Reads ysnLegacyIntegration for the current company; a NULL value or a missing row gives
        /// false through ExecuteScalar's default. The method has no await and runs synchronously.
        /// </summary>
        public async Task<bool> IsWithOriginIntegration()
        {
            return ExecuteScalar<bool>(Security.GetCompanyName(), "SELECT ysnLegacyIntegration FROM tblSMCompanyPreference");
        }

        /// <summary>
        /// Has no await. It runs the full GetSummitParameterSettings lookup and returns only
        /// whether the user matched.
        /// </summary>
        public async Task<bool> OriginUserExist(string userName, string password)
        {
            var param = GetSummitParameterSettings(userName, password);
            return param.IsLegacyUserExists;
        }

        /// <summary>
        /// GetUserInfo uses this overload because it returns the whole settings object, which lets
        /// SetOriginInfo create a session without repeating the queries.
        /// </summary>
        public bool OriginUserExist(string userName, string password, out CobolParameter settings)
        {
            settings = GetSummitParameterSettings(userName, password);
            return settings.IsLegacyUserExists;
        }

        /// <summary>
        /// Gathers Origin session settings in a fixed order. It reads the app settings, the
        /// company's coctlmst row, the sspwdmst row matching user and password, and the user's
        /// store. It then reads raw user, license and company rows and flattens them into
        /// tilde-separated strings, and finally reads the business date. Company tables come from
        /// the connection string named by the company key, and sspwdmst and ssctlmst come from
        /// GlobalConfigDB. The company key is also the coctl_co value searched for, so company
        /// fields fill only when the connection string name equals that code.
        /// </summary>
        private CobolParameter GetSummitParameterSettings(string userName, string password)
        {
            var result = new CobolParameter();
            var legacySetup = GetLegacySetup();

            var headerCompanyKey = Security.GetCompanyName();
            // With Computer "srv" and Alias "db" in app settings, AcuPath becomes "--nosplash srv
            // db".
            var computerParam = string.Format("--nosplash {0} {1}", legacySetup.strServerInstance, legacySetup.strDatabase);
            result.AcuPath = computerParam;
            result.AcuAlias = legacySetup.strDatabase;
            result.TMAlias = legacySetup.strUserName;
            // TMAlias, DrilldownAlias and AcuServerVersion travel through LegacyCompany fields
            // with different names; GetLegacySetup holds the mapping.
            result.DrilldownAlias = legacySetup.strPassword;
            result.AcuServerVersion = legacySetup.strCompanyName;

            string strMasterData = "";
            string strCOCTL = "";
            string strCompanyMaster = "";
            string currentUser = "";
            string strHOCompany = "";

            SqlDataAdapter daCompany;
            // One DataTable is reused for several queries. Clear removes the rows but keeps the
            // columns, so each Fill adds its own columns, and values are still read by column
            // name.
            DataTable dtCompany = new DataTable();

            // Get the company control
            daCompany = new SqlDataAdapter("select * from coctlmst where coctl_co = @company", System.Configuration.ConfigurationManager.ConnectionStrings[headerCompanyKey].ConnectionString);
            daCompany.SelectCommand.Parameters.AddWithValue("@company", headerCompanyKey);
            dtCompany.Clear();
            daCompany.Fill(dtCompany);

            if (dtCompany.Rows.Count > 0)
            {
                string strCo = (string)dtCompany.Rows[0]["coctl_co"];
                // Convert.ToString turns DBNull into an empty string, so these fields get "" for
                // NULL columns.
                result.ssses_co_name = Convert.ToString(dtCompany.Rows[0]["coctl_co_name"]) ?? "";
                result.ssses_co_state = Convert.ToString(dtCompany.Rows[0]["coctl_co_state"]) ?? "";
                result.ssses_security_yn = Convert.ToString(dtCompany.Rows[0]["coctl_security_yn"]) ?? "";
                // Billing type is "P" when coctl_pt is exactly "Y" and "A" for anything else,
                // including NULL.
                result.ssses_billing_type = Convert.ToString(dtCompany.Rows[0]["coctl_pt"]) == "Y" ? "P" : "A";
                // A NULL display frequency becomes 0 before conversion.
                result.ssses_disp_freq = Convert.ToInt32(dtCompany.Rows[0]["coctl_disp_freq"] == DBNull.Value ? 0 : dtCompany.Rows[0]["coctl_disp_freq"]);
                result.ssses_multi_currency_yn = Convert.ToString(dtCompany.Rows[0]["coctl_multi_currency_yn"]) ?? "";
                result.ssses_base_currency = Convert.ToString(dtCompany.Rows[0]["coctl_base_currency"]) ?? "";
            }

            //Get summit parameter security user information.
            daCompany = new SqlDataAdapter("select CAST(sspwd_batch_no AS INT) sspwd_intBatchNo, * from sspwdmst where RTRIM(LTRIM(UPPER(sspwd_user_id))) = @userId and isnull(LTRIM(RTRIM(sspwd_password)),'') = @userPassword", System.Configuration.ConfigurationManager.ConnectionStrings["GlobalConfigDB"].ConnectionString);
            // userName must not be null, because ToUpper runs before the null fallback. The stored
            // id is trimmed and uppercased in SQL, so padding and letter case in the id do not
            // matter. The stored password is trimmed, but the supplied one must match it exactly.
            daCompany.SelectCommand.Parameters.AddWithValue("@userId", userName.ToUpper() ?? "");
            daCompany.SelectCommand.Parameters.AddWithValue("@userPassword", password ?? "");
            dtCompany.Clear();
            daCompany.Fill(dtCompany);
            if (dtCompany.Rows.Count > 0)
            {
                // Only the first matching row is used; IsLegacyUserExists is the flag that both
                // OriginUserExist overloads return.
                result.IsLegacyUserExists = true;
                string strPass = Convert.ToString(dtCompany.Rows[0]["sspwd_user_name"]);
                result.ssses_user_id = Convert.ToString(dtCompany.Rows[0]["sspwd_user_id"]) ?? "";
                result.ssses_user_name = Convert.ToString(dtCompany.Rows[0]["sspwd_user_name"]) ?? "";
                result.ssses_password = Convert.ToString(dtCompany.Rows[0]["sspwd_password"]) ?? "";
                result.ssses_printer = Convert.ToString(dtCompany.Rows[0]["sspwd_printer"]) ?? "";
                // sspwd_intBatchNo is the batch number cast to INT in the query; NULL becomes 0.
                result.ssses_batch_no = Convert.ToInt32(dtCompany.Rows[0]["sspwd_intBatchNo"] == DBNull.Value ? 0 : dtCompany.Rows[0]["sspwd_intBatchNo"]);
                result.ssses_beg_batch = Convert.ToString(dtCompany.Rows[0]["sspwd_beg_batch"]) ?? "";
                result.ssses_end_batch = Convert.ToString(dtCompany.Rows[0]["sspwd_end_batch"]) ?? "";
                result.ssses_start_group = Convert.ToString(dtCompany.Rows[0]["sspwd_start_group"]) ?? "";
                result.ssses_start_menu = Convert.ToString(dtCompany.Rows[0]["sspwd_start_menu"]) ?? "";
                result.ssses_printer_group = Convert.ToString(dtCompany.Rows[0]["sspwd_printer_group"]) ?? "";
                // A NULL store number arrives as "", which the check below treats like "0".
                result.ssses_store_no = Convert.ToString(dtCompany.Rows[0]["sspwd_cstore_no_9"]) ?? "0";
                result.ssses_loc = Convert.ToString(dtCompany.Rows[0]["sspwd_loc"]) ?? "";
                result.ssses_ord_taker = Convert.ToString(dtCompany.Rows[0]["sspwd_ord_taker"]) ?? "";
                result.ssses_hide_cost = Convert.ToString(dtCompany.Rows[0]["sspwd_hide_cost"]) ?? "";
                result.ssses_user_scale_id = Convert.ToString(dtCompany.Rows[0]["sspwd_user_scale_id"]) ?? "";
                result.ssses_scale_ivc_yns = Convert.ToString(dtCompany.Rows[0]["sspwd_scale_ivc_yns"]) ?? "";
                result.ssses_scale_gui_yn = Convert.ToString(dtCompany.Rows[0]["sspwd_scale_gui_yn"]) ?? "";
                result.ssses_scale_dist_yn = Convert.ToString(dtCompany.Rows[0]["sspwd_scale_dist_yn"]) ?? "";
                result.ssses_eod_edit_only_yn = Convert.ToString(dtCompany.Rows[0]["sspwd_eod_edit_only_yn"]) ?? "";
                result.ssses_cus_help_ord = Convert.ToString(dtCompany.Rows[0]["sspwd_cus_help_ord"]) ?? "";
                result.ssses_use_nos_on_menu_yn = Convert.ToString(dtCompany.Rows[0]["sspwd_use_nos_on_menu_yn"]) ?? "";
                result.ssses_trace_user_yn = Convert.ToString(dtCompany.Rows[0]["sspwd_trace_user_yn"]) ?? "";
                result.ssses_default_scale_id = Convert.ToString(dtCompany.Rows[0]["sspwd_default_scale_id"]) ?? "";
                result.ssses_cus_beg_loc_no = Convert.ToString(dtCompany.Rows[0]["sspwd_cus_beg_loc_no"]) ?? "";
                result.ssses_cus_end_loc_no = Convert.ToString(dtCompany.Rows[0]["sspwd_cus_end_loc_no"]) ?? "";
                result.ssses_access_lvl = Convert.ToString(dtCompany.Rows[0]["sspwd_access_lvl"]) ?? "";
                result.ssses_crd_vis = Convert.ToString(dtCompany.Rows[0]["sspwd_crd_vis"]) ?? "";
                result.ssses_hide_other = Convert.ToString(dtCompany.Rows[0]["sspwd_hide_other"]) ?? "";
            }
            else
            {
                result.IsLegacyUserExists = false;
            }

            // Without a store number, host mode is "0" and the store fields are cleared. Otherwise
            // host mode is "1" and the store is looked up by its alternate store number; the name
            // fields are not assigned when no store row matches.
            if (string.IsNullOrEmpty(result.ssses_store_no) || result.ssses_store_no == "0")
            {
                result.ssses_host_enable = "0";
                result.ssses_store_name = "";
                result.ssses_cstore_no_9 = "";
            }
            else
            {
                result.ssses_host_enable = "1";
                daCompany = new SqlDataAdapter("select * from ststomst where ststo_alt1_sto_no = @storeNo", System.Configuration.ConfigurationManager.ConnectionStrings[headerCompanyKey].ConnectionString);
                daCompany.SelectCommand.Parameters.AddWithValue("@storeNo", result.ssses_store_no ?? "");
                dtCompany.Clear();
                daCompany.Fill(dtCompany);

                if (dtCompany.Rows.Count > 0)
                {
                    result.ssses_store_name = Convert.ToString(dtCompany.Rows[0]["ststo_store_name"]) ?? "";
                    result.ssses_cstore_no_9 = Convert.ToString(dtCompany.Rows[0]["ststo_alt1_sto_no"]) ?? "";
                }

            }

            //Get summitparameter security user information.
            daCompany = new SqlDataAdapter(string.Join(" ",
                            "select sspwd_user_id,",
                            "sspwd_password,",
                            "sspwd_user_name,",
                            "sspwd_co,",
                            "sspwd_batch_no,",
                            "sspwd_beg_batch,",
                            "sspwd_end_batch, ",
                            "sspwd_start_group,",
                            "sspwd_start_menu,",
                            "sspwd_printer_group,",
                            "sspwd_cstore_no_9,",
                            "sspwd_loc,",
                            "sspwd_ord_taker,",
                            "sspwd_hide_cost, ",
                            "sspwd_user_scale_id,",
                            "sspwd_scale_ivc_yns,",
                            "sspwd_scale_gui_yn,",
                            "sspwd_scale_dist_yn,",
                            "sspwd_eod_edit_only_yn, ",
                            "sspwd_cus_help_ord,",
                            "sspwd_use_nos_on_menu_yn,",
                            "sspwd_trace_user_yn,",
                            "sspwd_hide_other,",
                            "sspwd_user_email, ",
                            "sspwd_lst_password_chg_rv_dt,",
                            "sspwd_lst_login_rv_dt,",
                            "sspwd_chg_user_id,",
                            "sspwd_chg_user_rev_dt,",
                            "sspwd_high_security, ",
                            "sspwd_printer,",
                            "sspwd_access_lvl,",
                            "sspwd_crd_vis,",
                            "sspwd_cstore_no_9",
                            "from sspwdmst",
                            "where (sspwd_user_id = @userId)"
                            ), System.Configuration.ConfigurationManager.ConnectionStrings["GlobalConfigDB"].ConnectionString);
            // This query matches the uppercased id exactly, without trimming. sspwd_cstore_no_9 is
            // selected twice, so its value fills two slots in the flattened string. The SELECT
            // order defines the field order of UserDetails, so adding or moving a column shifts
            // every later field.
            daCompany.SelectCommand.Parameters.AddWithValue("@userId", userName.ToUpper() ?? "");
            DataTable dtCurrentUser = new DataTable();
            daCompany.Fill(dtCurrentUser);

            // Reads only the license row with ssctl_seq 1; its columns feed both the individual
            // license fields and the CTLMaster string.
            daCompany = new SqlDataAdapter("select ssctl_lisc_name, ssctl_lisc_cd, ssctl_user_trace_ynu, ssctl_release_no from ssctlmst where ssctl_seq = 1 ", System.Configuration.ConfigurationManager.ConnectionStrings["GlobalConfigDB"].ConnectionString);
            DataTable dtLicense = new DataTable();
            daCompany.Fill(dtLicense);

            // Reads the same coctlmst row as the first query, narrowed to eight columns whose
            // order defines COCTMaster; coctl_ho comes last and also drives COCTL_HO.
            daCompany = new SqlDataAdapter("select [coctl_co_name]" +
                              ",[coctl_co_state]" +
                              ",[coctl_security_yn]" +
                              ",[coctl_disp_freq]" +
                              ",[coctl_pt]" +
                              ",[coctl_multi_currency_yn]" +
                              ",[coctl_base_currency]" +
                              ",[coctl_ho] " +
                              " FROM [dbo].[coctlmst]" +
                              " WHERE coctl_co= @company"
                              , System.Configuration.ConfigurationManager.ConnectionStrings[headerCompanyKey].ConnectionString);
            daCompany.SelectCommand.Parameters.AddWithValue("@company", headerCompanyKey ?? "");
            DataTable dtCocmtman = new DataTable();
            daCompany.Fill(dtCocmtman);
            if (dtCocmtman.Rows.Count > 0)
            {
                result.CompanyName = string.Format("{0}", dtCocmtman.Rows[0]["coctl_co_name"] == null ? "" : dtCocmtman.Rows[0]["coctl_co_name"].ToString());
            }


            // Each column value is followed by "~", so a user row holding BOB and pw gives
            // BOB~pw~. With several rows the values are concatenated, and currentUser keeps the
            // last row's store number.
            if (dtCurrentUser.Rows.Count > 0)
            {
                foreach (DataRow dr in dtCurrentUser.Rows)
                {
                    foreach (DataColumn dc in dtCurrentUser.Columns)
                    {
                        strMasterData += (dr[dc] == null ? "" : dr[dc].ToString()) + "~";
                    }
                    currentUser = dr["sspwd_cstore_no_9"].ToString();
                }
            }
            else
            {
                // With no rows the adapter still creates the columns, so each one becomes " ~" and
                // the field count stays the same: three columns give " ~ ~ ~".
                foreach (DataColumn dc in dtCurrentUser.Columns)
                {
                    strMasterData += " ~";
                }
            }
            // Wraps the string in double-quote characters, so BOB~pw~ becomes "BOB~pw~".
            strMasterData = "\"" + strMasterData + "\"";

            if (dtLicense.Rows.Count > 0)
            {
                result.ssses_co_id = Convert.ToString(dtLicense.Rows[0]["ssctl_lisc_cd"]) ?? "";
                result.ssses_lisc_name = Convert.ToString(dtLicense.Rows[0]["ssctl_lisc_name"]) ?? "";
                // An empty or NULL release number becomes "0".
                result.ssses_release_no = string.IsNullOrEmpty(Convert.ToString(dtLicense.Rows[0]["ssctl_release_no"])) ? "0" : Convert.ToString(dtLicense.Rows[0]["ssctl_release_no"]);
                result.ssses_user_trace_ynu = Convert.ToString(dtLicense.Rows[0]["ssctl_user_trace_ynu"]) ?? "";

                foreach (DataRow dr in dtLicense.Rows)
                {
                    foreach (DataColumn dc in dtLicense.Columns)
                    {
                        strCOCTL += (dr[dc] == null ? "" : dr[dc].ToString()) + "~";
                    }
                }
            }
            else
            {
                foreach (DataColumn dc in dtLicense.Columns)
                {
                    strCOCTL += " ~";
                }
            }
            strCOCTL = "\"" + strCOCTL + "\"";

            if (dtCocmtman.Rows.Count > 0)
            {
                foreach (DataRow dr in dtCocmtman.Rows)
                {
                    foreach (DataColumn dc in dtCocmtman.Columns)
                    {
                        strCompanyMaster += (dr[dc] == null ? "" : dr[dc].ToString()) + "~";
                    }
                    // As with currentUser, the last row wins when several rows match.
                    strHOCompany = dr["coctl_ho"].ToString();
                }
            }
            else
            {
                foreach (DataColumn dc in dtCocmtman.Columns)
                {
                    strCompanyMaster += " ~";
                }
            }

            // The business date is read as yyyyMMdd text. A failed parse leaves DateTime.MinValue.
            // An empty table makes Rows[0] throw, the empty catch absorbs it, and
            // PetroBusinessDate keeps its default.
            try
            {
                daCompany = new SqlDataAdapter("select pt3cf_business_rev_dt from ptctlmst where ptctl_key = 3", System.Configuration.ConfigurationManager.ConnectionStrings[headerCompanyKey].ConnectionString);
                using (DataTable dt = new DataTable())
                {
                    daCompany.Fill(dt);
                    var dateString = dt.Rows[0]["pt3cf_business_rev_dt"].ToString();
                    var format = "yyyyMMdd"; // Format of your data
                    DateTime newDate;
                    DateTime.TryParseExact(dateString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out newDate);
                    result.PetroBusinessDate = newDate;
                }
            }
            catch { }
            // The date step does not touch the company master string, so quoting it after that
            // step gives the same result.
            strCompanyMaster = "\"" + strCompanyMaster + "\"";

            result.CTLMaster = strCOCTL;
            result.COCTMaster = strCompanyMaster;
            result.UserDetails = strMasterData;
            result.UserDefaultStoreNo = currentUser;
            // True only when coctl_ho is exactly "Y".
            result.COCTL_HO = strHOCompany == "Y" ? true : false;

            return result;
        }

        /// <summary>
        /// Reads five app settings into LegacyCompany fields named for other data: Computer goes to
        /// strServerInstance, Alias to strDatabase, TMAlias to strUserName, DrilldownAlias to
        /// strPassword and AcuServerVersion to strCompanyName. GetSummitParameterSettings reads
        /// them back through the same fields, so both sides must change together. A missing setting
        /// gives null.
        /// </summary>
        private LegacyCompany GetLegacySetup()
        {
            var acuBat = System.Configuration.ConfigurationManager.AppSettings["Computer"];
            var alias = System.Configuration.ConfigurationManager.AppSettings["Alias"];
            var tmAlias = System.Configuration.ConfigurationManager.AppSettings["TMAlias"];
            var drillDown = System.Configuration.ConfigurationManager.AppSettings["DrilldownAlias"];
            var version = System.Configuration.ConfigurationManager.AppSettings["AcuServerVersion"];

            var result = new LegacyCompany
            {
                strServerInstance = acuBat,
                strDatabase = alias,
                strUserName = tmAlias,
                strPassword = drillDown,
                strCompanyName = version
            };

            return result;
        }

        /// <summary>
        /// Inserts one sssesmst row built from the settings and returns its key as a string. It
        /// returns "-1" when the insert fails or the key cannot be read back. The key is computed
        /// inside the INSERT as the current maximum plus one, so an empty table starts at 1.
        /// </summary>
        public string CreateSessionID(CobolParameter param, string userName)
        {
            string strSessionID = "-1";
            string strInsert = string.Join(" ",
                                    "INSERT INTO sssesmst(ssses_key,",
                                    "ssses_co_id,",
                                    "ssses_co_name,",
                                    "ssses_co_state,",
                                    "ssses_lisc_name,",
                                    "ssses_security_yn,",
                                    "ssses_release_no,",
                                    "ssses_disp_freq,",
                                    "ssses_user_id,",
                                    "ssses_user_name,",
                                    "ssses_password,",
                                    "ssses_user_trace_ynu,",
                                    "ssses_billing_type,",
                                    "ssses_printer,",
                                    "ssses_batch_no,",
                                    "ssses_beg_batch,",
                                    "ssses_end_batch,",
                                    "ssses_start_group,",
                                    "ssses_start_menu,",
                                    "ssses_printer_group,",
                                    "ssses_loc,",
                                    "ssses_ord_taker,",
                                    "ssses_hide_cost,",
                                    "ssses_user_scale_id,",
                                    "ssses_scale_ivc_yns,",
                                    "ssses_scale_gui_yn,",
                                    "ssses_scale_dist_yn,",
                                    "ssses_eod_edit_only_yn,",
                                    "ssses_cus_help_ord,",
                                    "ssses_use_nos_on_menu_yn,",
                                    "ssses_trace_user_yn,",
                                    "ssses_hide_other,",
                                    "ssses_default_scale_id,",
                                    "ssses_cus_beg_loc_no,",
                                    "ssses_cus_end_loc_no,",
                                    "ssses_access_lvl,",
                                    "ssses_crd_vis,",
                                    "ssses_multi_currency_yn,",
                                    "ssses_base_currency,",
                                    "ssses_cstore_no_9,",
                                    "ssses_host_enable,",
                                    "ssses_remote_store_type,",
                                    "ssses_store_name,",
                                    "ssses_store_no)",
                                    "VALUES ((SELECT ISNULL(MAX(ssses_key) , 0) + 1 FROM sssesmst),",
                                    "@ssses_co_id,",
                                    "@ssses_co_name,",
                                    "@ssses_co_state,",
                                    "@ssses_lisc_name,",
                                    "@ssses_security_yn,",
                                    "@ssses_release_no,",
                                    "@ssses_disp_freq,",
                                    "@ssses_user_id,",
                                    "@ssses_user_name,",
                                    "@ssses_password,",
                                    "@ssses_user_trace_ynu,",
                                    "@ssses_billing_type,",
                                    "@ssses_printer,",
                                    "@ssses_batch_no,",
                                    "@ssses_beg_batch,",
                                    "@ssses_end_batch,",
                                    "@ssses_start_group,",
                                    "@ssses_start_menu,",
                                    "@ssses_printer_group,",
                                    "@ssses_loc,",
                                    "@ssses_ord_taker,",
                                    "@ssses_hide_cost,",
                                    "@ssses_user_scale_id,",
                                    "@ssses_scale_ivc_yns,",
                                    "@ssses_scale_gui_yn,",
                                    "@ssses_scale_dist_yn,",
                                    "@ssses_eod_edit_only_yn,",
                                    "@ssses_cus_help_ord,",
                                    "@ssses_use_nos_on_menu_yn,",
                                    "@ssses_trace_user_yn,",
                                    "@ssses_hide_other,",
                                    "@ssses_default_scale_id,",
                                    "@ssses_cus_beg_loc_no,",
                                    "@ssses_cus_end_loc_no,",
                                    "@ssses_access_lvl,",
                                    "@ssses_crd_vis,",
                                    "@ssses_multi_currency_yn,",
                                    "@ssses_base_currency,",
                                    "@ssses_cstore_no_9,",
                                    "@ssses_host_enable,",
                                    "1,",
                                    "@ssses_store_name,",
                                    "@ssses_store_no)"
                                );

            // Parameter names must match the placeholders in strInsert one for one. A null
            // beginning or ending batch is sent as "0". ssses_remote_store_type is the literal 1
            // in the statement and has no parameter.
            SqlParameter[] paramString = new SqlParameter[]
            {
                new SqlParameter("@ssses_co_id", param.ssses_co_id),
                new SqlParameter("@ssses_co_name", param.ssses_co_name),
                new SqlParameter("@ssses_co_state", param.ssses_co_state),
                new SqlParameter("@ssses_lisc_name", param.ssses_lisc_name),
                new SqlParameter("@ssses_security_yn", param.ssses_security_yn),
                new SqlParameter("@ssses_release_no", param.ssses_release_no),
                new SqlParameter("@ssses_disp_freq", param.ssses_disp_freq),
                new SqlParameter("@ssses_user_id", param.ssses_user_id),
                new SqlParameter("@ssses_user_name", param.ssses_user_name),
                new SqlParameter("@ssses_password", param.ssses_password),
                new SqlParameter("@ssses_user_trace_ynu", param.ssses_user_trace_ynu),
                new SqlParameter("@ssses_billing_type", param.ssses_billing_type),
                new SqlParameter("@ssses_printer", param.ssses_printer),
                new SqlParameter("@ssses_batch_no", param.ssses_batch_no),
                new SqlParameter("@ssses_beg_batch", param.ssses_beg_batch ?? "0"),
                new SqlParameter("@ssses_end_batch", param.ssses_end_batch ?? "0"),
                new SqlParameter("@ssses_start_group", param.ssses_start_group),
                new SqlParameter("@ssses_start_menu", param.ssses_start_menu),
                new SqlParameter("@ssses_printer_group", param.ssses_printer_group),
                new SqlParameter("@ssses_loc", param.ssses_loc),
                new SqlParameter("@ssses_ord_taker", param.ssses_ord_taker),
                new SqlParameter("@ssses_hide_cost", param.ssses_hide_cost),
                new SqlParameter("@ssses_user_scale_id", param.ssses_user_scale_id),
                new SqlParameter("@ssses_scale_ivc_yns", param.ssses_scale_ivc_yns),
                new SqlParameter("@ssses_scale_gui_yn", param.ssses_scale_gui_yn),
                new SqlParameter("@ssses_scale_dist_yn", param.ssses_scale_dist_yn),
                new SqlParameter("@ssses_eod_edit_only_yn", param.ssses_eod_edit_only_yn),
                new SqlParameter("@ssses_cus_help_ord", param.ssses_cus_help_ord),
                new SqlParameter("@ssses_use_nos_on_menu_yn", param.ssses_use_nos_on_menu_yn),
                new SqlParameter("@ssses_trace_user_yn", param.ssses_trace_user_yn),
                new SqlParameter("@ssses_hide_other", param.ssses_hide_other),
                new SqlParameter("@ssses_default_scale_id", param.ssses_default_scale_id),
                new SqlParameter("@ssses_cus_beg_loc_no", param.ssses_cus_beg_loc_no),
                new SqlParameter("@ssses_cus_end_loc_no", param.ssses_cus_end_loc_no),
                new SqlParameter("@ssses_access_lvl", param.ssses_access_lvl),
                new SqlParameter("@ssses_crd_vis", param.ssses_crd_vis),
                new SqlParameter("@ssses_multi_currency_yn", param.ssses_multi_currency_yn),
                new SqlParameter("@ssses_base_currency", param.ssses_base_currency),
                new SqlParameter("@ssses_cstore_no_9", param.ssses_cstore_no_9),
                new SqlParameter("@ssses_host_enable", param.ssses_host_enable),
                new SqlParameter("@ssses_store_name", param.ssses_store_name),
                new SqlParameter("@ssses_store_no", param.ssses_store_no),
            };

            // The new key is found again as the highest ssses_key for this user; the stored id is
            // trimmed and userName is uppercased.
            if (ExecuteNonQuery("GlobalConfigDB", strInsert, paramString))
            {
                // Get session id
                string strSessionIDSql = "SELECT TOP 1 [ssses_key] FROM sssesmst WHERE LTRIM(RTRIM(ssses_user_id)) = @userId ORDER BY [ssses_key] DESC";
                SqlParameter[] paramSSID = new SqlParameter[]
                {
                    new SqlParameter("@userId", userName.ToUpper())
                };
                // A null scalar result keeps the "-1" default.
                strSessionID = ExecuteScalar<object>("GlobalConfigDB", strSessionIDSql, paramSSID)?.ToString() ?? strSessionID;
            }

            return strSessionID;
        }

        /// <summary>
        /// Sets the password on the sspwdmst row whose trimmed user id equals userName uppercased.
        /// The boolean from ExecuteNonQuery is discarded, so a failed or missed update goes
        /// unreported to the caller.
        /// </summary>
        public void UpdateOriginUserPassword(string userName, string password)
        {
            string sqlUpdate = "UPDATE sspwdmst SET sspwd_password = @sspwd_password WHERE LTRIM(RTRIM(sspwd_user_id)) = @sspwd_user_id";
            SqlParameter[] paramString = new SqlParameter[]
            {
                new SqlParameter("@sspwd_user_id", userName.ToUpper()),
                new SqlParameter("@sspwd_password", password)
            };

            ExecuteNonQuery("GlobalConfigDB", sqlUpdate, paramString);
        }

        /// <summary>
        /// Builds the full view model for the signed-in principal. Browser and license data come
        /// first, then the entity fields, then either user or contact details, depending on whether
        /// the user has a Security record. The principal must map to an existing user, because
        /// SetEntityInfo reads appUser without a null check. Origin session data is added only when
        /// integration is on and the decrypted stored password matches an sspwdmst row.
        /// </summary>
        public async Task<UserViewModel> GetUserInfo(IPrincipal User)
        {
            var userVM = new UserViewModel();

            SetBrowserInfo(userVM);
            SetLicenseInfo(userVM);

            // Apply User Rights
            userVM.EntityId = User.Identity.GetUserId<int>();
            userVM.strUserName = User.Identity.Name;
            // EntityId is read from the principal's claims and used to load the user;
            // SetEntityInfo then overwrites it with the loaded user's Id.
            var appUser = await this.UserManager.FindByIdAsync(userVM.EntityId);
            SetEntityInfo(userVM, appUser);

             if (appUser.Security != null)
            {
                await SetUserInfo(userVM, appUser);

                // The Origin check runs after SetUserInfo for two reasons: SetOriginInfo replaces
                // the "-1" session id that SetUserInfo set, and it keys the session on the user
                // name taken from the Security record.
                if (await IsWithOriginIntegration() && OriginUserExist(appUser.UserName, Security.AesDecrypt(appUser.PasswordHash), out var cobol))
                {
                    SetOriginInfo(userVM, cobol);
                }

                var policy = appUser.Security.Policy;
                if (policy != null)
                {
                    // The change-password flag is overridden only when a policy exists; without
                    // one the model keeps its default.
                    userVM.ysnAllowUserToChangePassword = policy.ysnAllowUserToChangePassword;
                }
            }
            else
            {
                // Users without a Security record are filled as contacts, with LoginType
                // "Contact".
                await SetContactInfo(userVM, appUser);
            }

            // Uses the server's local date in the current culture's short format.
            userVM.strDate = DateTime.Now.ToShortDateString();
            userVM.Company = Security.GetCompanyName();

            return userVM;
        }

        /// <summary>
        /// Parses the request's User-Agent into an OS family and browser text, and copies the
        /// GoogleReCaptcha site key.
        /// </summary>
        public void SetBrowserInfo(UserViewModel userVM)
        {
            var gcrc = new GoogleReCaptcha();
            var userAgent = Request.UserAgent;

            userVM.GoogleSiteKey = gcrc.SiteKey;
            userVM.OS = GetClientOS(userAgent);
            userVM.Browser = GetClientBrowser(userAgent);

            // Hide checkout for now if not Windows
            userVM.ysnWindows = userVM.OS.Contains("Windows");
        }
        /// <summary>
        /// Copies license and support status from a new i21License instance into the model.
        /// </summary>
        public void SetLicenseInfo(UserViewModel userVM)
        {
            var license = new braneTra.Common.i21License();
            userVM.ysnInvalid = license.ysnInvalid;
            userVM.ysnLicense = license.ysnLicenseAvailable;
            userVM.ysnLicenseExpired = license.ysnLicenseExpired;
            userVM.ysnSupportExpired = license.ysnSupportExpired;
            userVM.intDaysBeforeLicenseExpiration = license.intDaysBeforeLicenseExpiration;
            userVM.intDaysBeforeSupportExpiration = license.intDaysBeforeSupportExpiration;
            userVM.intAllowedNumberOfAdmin = license.intNumberOfAdmin;
        }
        /// <summary>
        /// Copies the user's id and its three concurrency counters; appUser must not be null.
        /// </summary>
        public void SetEntityInfo(UserViewModel userVM, ApplicationUser appUser)
        {
            userVM.EntityId = appUser.Id;
            userVM.ConcurrencyId = appUser.intConcurrencyId;
            userVM.GridLayoutConcurrencyId = appUser.intGridLayoutConcurrencyId;
            userVM.CompanyGridLayoutConcurrencyId = appUser.intCompanyGridLayoutConcurrencyId;
        }
        /// <summary>
        /// Fills the model for a user with a Security record, using the user's info, security,
        /// company location, default entity contact and EULA acceptance. It requires appUser.Info
        /// and appUser.Security to be set. It sets strSessionID to "-1", which SetOriginInfo may
        /// later replace.
        /// </summary>
        public async Task<UserViewModel> SetUserInfo(UserViewModel userVM, ApplicationUser appUser)
        {
            ApplicationUserInfo userInfo = appUser.Info;

            ApplicationUserSecurity security = appUser.Security;

            ApplicationUserCompanyLocation loc = security.CompanyLocation;

            var userRank = userInfo.Employee != null
                        ? userInfo.Employee.intRank
                        : 0;

            var locName = loc != null ? loc.strLocationName : string.Empty;
            var locNo = loc != null ? loc.strLocationNumber : string.Empty;
            IEnumerable<string> entityTypes = userInfo.Types.Select(t => t.strType);

            // Picks the newest EULA version by id among rows whose intConcurrencyId is 1, or null
            // when there are none.
            var versionNumber = await Db.GetQuery<tblSMEULA>()
                                        .Where(e => e.intConcurrencyId == 1)
                                        .OrderByDescending(p => p.intEULAId)
                                        .Select(s => s.strVersionNumber)
                                        .FirstOrDefaultAsync();

            // The acceptance row is matched on version alone, and at most one row is added.
            var eula = await Db.GetQuery<tblSMLicenseAcceptance>()
                                .Where(l => l.strEULAVersion == versionNumber)
                                .FirstOrDefaultAsync();

            if (eula != null)
            {
                userVM.tblSMLicenseAcceptances.Add(eula);
            }

            // User Info
            userVM.LoginType = "User";
            userVM.intEntityUserSecurityId = security.intEntityId;
            userVM.strUserName = security.strUserName;
            userVM.strFullName = userInfo.strName;
            userVM.strFirstName = security.strFirstName;
            userVM.strMiddleName = security.strMiddleName;
            userVM.strLastName = security.strLastName;
            userVM.strDashboardRole = security.strDashboardRole ?? "User";
            userVM.intCompanyLocationId = security.intCompanyLocationId;
            userVM.strCompanyLocation = locName;
            userVM.strLocationNumber = String.Empty; // Must explicitly clear
            userVM.ysnDisabled = security.ysnDisabled;
            userVM.ysnSecurityPolicyUpdated = security.ysnSecurityPolicyUpdated;
            // 0 when the user has no scale setups.
            userVM.intScaleSetupId = security.LastScaleSetups.Select(x => x.intScaleSetupId).FirstOrDefault();
            userVM.ysnUnrestricted = security.ysnUnrestricted;
            userVM.ysnStoreManager = security.ysnStoreManager;
            userVM.ysnStoreDPRDetail = security.ysnStoreDPRDetail;
            userVM.ysnEnableMonitoring = security.ysnEnableMonitoring;

            // Salesperson Info
            userVM.strDriverNumber = userInfo.Salesperson != null ? userInfo.Salesperson.strDriverNumber : null;

            // Entity Contact Info
            var entityContact = await GetEntityContact(appUser.Id);
            userVM.strMobile = entityContact?.strMobile;
            userVM.strMobileLookUp = entityContact?.strMobileLookUp;
            userVM.strEmail = entityContact?.strEmail;
            // 0 when the user has no default contact.
            userVM.ContactId = entityContact?.intEntityContactId ?? 0;

            // API Settings
            userVM.strApiKey = appUser.strApiKey;
            userVM.strApiSecret = appUser.strApiSecret;

            // Two Factor Authentication
            userVM.strTFACodeNotifMedium = appUser.strTFACodeNotifMedium;
            userVM.ysnTFAEnabled = appUser.TwoFactorEnabled;
            // Starts as false; nothing in this method sets it to true.
            userVM.ysnTFATokenValid = false;

            userVM.intRank = userRank;
            userVM.strDateFormat = security.strDateFormat;
            userVM.strNumberFormat = security.strNumberFormat;
            // IsBranetra documents how the ModuleManagement setting maps to this flag.
            userVM.ysniRely = IsBranetra();
            userVM.EntityTypes = entityTypes.ToArray();

            if (security.Policy != null)
            {
                userVM.intLockIdleUserAfter = security.Policy.intLockIdleUserAfter;
            }

            // if there is a company department set it and get the company location number
            if (userVM.intCompanyLocationId.HasValue)
            {
                userVM.strLocationNumber = locNo;
                userVM.strLocationName = locName;
            }

            // Runs after the base fields, so the role data sets strType, strUserRole, ysnAdmin and
            // intUserRoleId last.
            GetUserRoleInformation(userVM, appUser);

            userVM.strSessionID = "-1";
            userVM.CompanyName = ExecuteScalar<string>(Security.GetCompanyName(), "SELECT strCompanyName FROM tblSMCompanySetup");

            // True when two-factor is off for the user but the security policy requires it; false
            // when there is no policy.
            userVM.ysnRequiredTFA = !appUser.TwoFactorEnabled && (appUser.Security != null && appUser.Security.Policy != null ? appUser.Security.Policy.ysnReqTwoFactorAuth : false);
            // Copies the contact's phone formatting fields; every field is null when the user has
            // no default contact.
            userVM.PhoneNumberFormat = new vyuEMEntityContact
            {
                strPhoneCountry = entityContact?.strPhoneCountry,
                strFormatCountry = entityContact?.strFormatCountry,
                strFormatArea = entityContact?.strFormatArea,
                strFormatLocal = entityContact?.strFormatLocal,
                intAreaCityLength = entityContact?.intAreaCityLength,
                intCountryId = entityContact?.intCountryId
            };

            return userVM;
        }

        /// <summary>
        /// When role permissions exist, the role is taken from those for the user's current company
        /// location, admin roles first, and WithPermissionsApplied is set. If no permission matches
        /// that location, strType and strUserRole end up null, ysnAdmin false and intUserRoleId 0.
        /// Without permissions the single UserRole decides, so it must not be null.
        /// </summary>
        private void GetUserRoleInformation(UserViewModel userVM, ApplicationUser appUser)
        {
            ApplicationUserSecurity security = appUser.Security;

            if (security.RolePermissions != null && security.RolePermissions.Count > 0)
            {
                userVM.strType = GetUserRoleType(security);
                userVM.strUserRole = GetUserRoleName(security);
                userVM.ysnAdmin = IsUserRoleAdmin(security);
                userVM.intUserRoleId = GetUserRoleId(security);
                userVM.WithPermissionsApplied = true;
            }
            else
            {
                userVM.strType = security.UserRole.ysnAdmin ? "Administrator" : "User";
                userVM.ysnAdmin = security.UserRole.ysnAdmin;
                userVM.intUserRoleId = security.intUserRoleID;
            }
        }

        /// <summary>
        /// Copies the first acceptance, if there is one, into a new tblSMLicenseAcceptance holding
        /// only its id, user, version and accepted date.
        /// </summary>
        private void ValidateEULA(UserViewModel userVM, IEnumerable<tblSMLicenseAcceptance> licenses)
        {
            if (licenses.Count() > 0)
            {
                var license = licenses.First();
                userVM.tblSMLicenseAcceptances.Add(new tblSMLicenseAcceptance
                {
                    intLicenseAcceptanceId = license.intLicenseAcceptanceId,
                    intEntityUserSecurityId = license.intEntityUserSecurityId,
                    strEULAVersion = license.strEULAVersion,
                    dtmDateAccepted = license.dtmDateAccepted
                });
            }
        }

        /// <summary>
        /// Fills the model for a user without a Security record from the tblEMEntity row with the
        /// same id and its tblEMEntityToContact links. With no entity or no link, only LoginType
        /// and LoginMessage are set. Otherwise the name and role fields are blanked, and the first
        /// link supplies the parent entity, location, role and entity types.
        /// </summary>
        public async Task<UserViewModel> SetContactInfo(UserViewModel userVM, ApplicationUser appUser)
        {
            tblEMEntity contact = await Db.GetQuery<tblEMEntity>().FirstOrDefaultAsync(p => p.intEntityId == appUser.Id);

            userVM.LoginType = "Contact";

            if (contact != null)
            {
                var contactQuery = Db.GetQuery<tblEMEntityToContact>().Where(p => p.intEntityContactId == contact.intEntityId);
                var isPresent = await contactQuery.AnyAsync();

                if (isPresent)
                {
                    tblEMEntityToContact cc;

                    userVM.ContactId = contact.intEntityId;
                    userVM.intEntityUserSecurityId = contact.intEntityId;
                    userVM.strUserName = appUser.UserName;
                    userVM.strFullName = contact.strName;
                    userVM.strFirstName = "";
                    userVM.strMiddleName = "";
                    userVM.strLastName = "";
                    userVM.strType = "";
                    userVM.strUserRole = "";
                    userVM.strDashboardRole = "";
                    userVM.intCompanyLocationId = null;
                    userVM.ysnDisabled = !contact.ysnActive;
                    // One link with portal access is enough; every other link field comes from the
                    // first link.
                    userVM.ysnPortalAccess = await contactQuery.AnyAsync(p => p.ysnPortalAccess);
                    userVM.CompanyName = ExecuteScalar<string>(Security.GetCompanyName(), "SELECT strCompanyName FROM tblSMCompanySetup");
                    userVM.ysnAllowUserToChangePassword = true;
                    userVM.ysnEnableMonitoring = appUser.Security?.ysnEnableMonitoring;
                    userVM.strDateFormat = contact.strDateFormat;
                    userVM.strNumberFormat = contact.strNumberFormat;

                    cc = await contactQuery.FirstOrDefaultAsync();

                    if (cc != null)
                    {
                        // A missing id becomes 0.
                        userVM.ContactLocationId = cc.intEntityLocationId ?? 0;
                        userVM.ContactContactId = cc.intEntityContactId ?? 0;
                        userVM.ContactParentId = cc.intEntityId ?? 0;

                        userVM.ContactParentName = await GetContactParentName(cc.intEntityId);
                        userVM.EntityTypes = await Db.GetQuery<tblEMEntityType>().Where(x => x.intEntityId == cc.intEntityId).Select(x => x.strType).ToArrayAsync();
                        userVM.intUserRoleId = cc.intEntityRoleId;
                        
                        var admin = await Db.GetQuery<tblSMUserRole>().Where(x => x.intUserRoleID == cc.intEntityRoleId).FirstOrDefaultAsync();
                        if (admin != null)
                        {
                            // True for role type "Contact Admin"; when no role row matches,
                            // ysnAdmin keeps its previous value.
                            userVM.ysnAdmin = admin.strRoleType == "Contact Admin";
                        }
                    }
                }
                else
                {
                    userVM.LoginMessage = "Incorrect Contact Username Or Password";
                }
            }
            else
            {
                userVM.LoginMessage = "Incorrect Contact Username Or Password";
            }

            return userVM;
        }

        /// <summary>
        /// Inserts a new Origin session row through CreateSessionID on every call, then copies the
        /// aliases, path and flattened strings from the settings. userVM.strUserName must already
        /// be set, because it selects the session key.
        /// </summary>
        public void SetOriginInfo(UserViewModel userVM, CobolParameter cobol)
        {
            userVM.strSessionID = CreateSessionID(cobol, userVM.strUserName);

            userVM.AcuAlias = cobol.AcuAlias;
            userVM.TMAlias = cobol.TMAlias;
            userVM.DrilldownAlias = cobol.DrilldownAlias;
            userVM.AcuServerVersion = cobol.AcuServerVersion;
            userVM.AcuPath = cobol.AcuPath;

            userVM.UserDetails = cobol.UserDetails;
            userVM.CTLMaster = cobol.CTLMaster;
            userVM.COCTMaster = cobol.COCTMaster;
            userVM.UserDefaultStoreNo = cobol.UserDefaultStoreNo;
            userVM.COCTL_HO = cobol.COCTL_HO;
            userVM.PetroBusinessDate = cobol.PetroBusinessDate;
            userVM.ysnOriginAvailable = true;
        }
        /// <summary>
        /// Returns the entity's default contact row, read without change tracking, or null when
        /// there is none.
        /// </summary>
        public async Task<vyuEMEntityContact> GetEntityContact(int entityId)
        {
            return await Db.GetQuery<vyuEMEntityContact>().Where(w => w.intEntityId == entityId && w.ysnDefaultContact).AsNoTracking().FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the inverse of the ModuleManagement setting: "false" gives true, "true" gives
        /// false, and a missing or empty setting gives false. A nonempty value that is not a
        /// boolean fails TryParse, leaves result false and so returns true.
        /// </summary>
        public bool IsBranetra()
        {
            bool result = false;
            string moduleManagement = System.Configuration.ConfigurationManager.AppSettings["ModuleManagement"];
            if (string.IsNullOrEmpty(moduleManagement))
            {
                return false;
            }
            bool.TryParse(moduleManagement, out result);
            return !result;
        }

        /// <summary>
        /// This helper and the three below each rebuild the ordering from
        /// GetCompanyLocationRolePermissions and take the first entry, so all four describe the
        /// same permission.
        /// </summary>
        private string GetUserRoleType(ApplicationUserSecurity userSecurity)
        {
            string userRoleType = string.Empty;
            return GetCompanyLocationRolePermissions(userSecurity)
                        .Select(x => x.Role.ysnAdmin ? "Administrator" : "User")
                        .FirstOrDefault();
        }

        private string GetUserRoleName(ApplicationUserSecurity userSecurity)
        {
            string userRoleType = string.Empty;
            return GetCompanyLocationRolePermissions(userSecurity)
                        .Select(x => x.Role.Name)
                        .FirstOrDefault();
        }

        private bool IsUserRoleAdmin(ApplicationUserSecurity userSecurity)
        {
            return GetCompanyLocationRolePermissions(userSecurity)
                        .Select(x => x.Role.ysnAdmin)
                        .FirstOrDefault();
        }

        /// <summary>
        /// 0 when no permission matches the location.
        /// </summary>
        private int GetUserRoleId(ApplicationUserSecurity userSecurity)
        {
            return GetCompanyLocationRolePermissions(userSecurity)
                        .Select(x => x.Role.Id)
                        .FirstOrDefault();
        }

        /// <summary>
        /// Keeps the permissions for the user's current company location and sorts admin roles
        /// first; OrderByDescending is stable, so ties keep their stored order.
        /// </summary>
        private IOrderedEnumerable<ApplicationRolePermission> GetCompanyLocationRolePermissions(ApplicationUserSecurity userSecurity)
        {
            return userSecurity.RolePermissions
                            .Where(rp => rp.intCompanyLocationId == userSecurity.intCompanyLocationId)
                            .OrderByDescending(rp => rp.Role.ysnAdmin);
        }

        /// <summary>
        /// Returns the parent entity's name, or an empty string when parentId is null or no entity
        /// matches.
        /// </summary>
        private async Task<string> GetContactParentName(int? parentId)
        {
            var name = string.Empty;

            if (parentId.HasValue)
            {
                var parent = await Db.GetQuery<tblEMEntity>().FirstOrDefaultAsync(x => x.intEntityId == parentId);
                if (parent != null) name = parent.strName;
            }

            return name;
        }

        /// <summary>
        /// Uses UAParser's default rules to split a User-Agent string into OS, browser and device
        /// parts.
        /// </summary>
        public UAParser.ClientInfo GetClientInfo(string userAgent)
        {
            return UAParser.Parser.GetDefault().Parse(userAgent);
        }

        public string GetClientOS(string userAgent)
        {
            string os = string.Empty;
            var info = GetClientInfo(userAgent);
            if (info != null)
            {
                os = info.OS.Family;
            }
            return os;
        }

        public string GetClientBrowser(string userAgent)
        {
            string browser = string.Empty;
            var info = GetClientInfo(userAgent);
            if (info != null)
            {
                // Formats the browser family followed by major.minor.patch in parentheses; a
                // missing part leaves an empty slot, so a browser without a patch number ends with
                // ".)".
                browser = info.UA.Family + " (" + info.UA.Major + '.' + info.UA.Minor + '.' + info.UA.Patch + ")";
            }
            return browser;
        }

        /// <summary>
        /// Loads the user named by the OWIN request identity and returns Security.AesDecrypt of its
        /// PasswordHash. Returns "Z" when there is no request or no such user.
        /// </summary>
        public async Task<string> GetAuthenticatedUserPassword()
        {
            if (Request == null) { return "Z"; }
            
            // The name-identifier claim is parsed as an int before the user is looked up.
            var userId = Request.GetOwinContext().Request.User.Identity.GetUserId<int>();
            var user = await UserManager.FindByIdAsync(userId);
            if (user == null) { return "Z"; }

            return Security.AesDecrypt(user.PasswordHash);
        }

        /// <summary>
        /// True when tblSMMultiCompany has more than one row.
        /// </summary>
        public async Task<bool> IsMultiCompany()
        {
            return await Db.GetQuery<tblSMMultiCompany>().CountAsync() > 1;
        }

        /// <summary>
        /// Issues a bearer access token for a model filled by GetUserInfo, lasting one day plus the
        /// policy's remember-me days. A policy value of 7 gives 8 days; no user, no policy or a
        /// value of 0 counts as 1, giving 2. The claims carry the company key, user and contact
        /// ids, multi-company id and book permissions. The ticket is protected with the OAuth
        /// server's access token format.
        /// </summary>
        public async Task<string> GenerateLocalAccessToken(UserViewModel user)
        {
            int rememberDays = 1;
            var usr = await UserManager.FindByIdAsync(user.EntityId);
            if (usr != null)
            {
                rememberDays = usr.Security != null && usr.Security.Policy != null && usr.Security.Policy.intRememberMeExpiration != 0 ? usr.Security.Policy.intRememberMeExpiration : 1;
            }
            TimeSpan expiration = TimeSpan.FromDays(1 + rememberDays);
            
            // True when the model has any book permissions; the claim then holds them as JSON, and
            // otherwise an empty string.
            var isMultiCompany = user.tblSMUserSecurityBookPermissions.Count() > 0;
            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.EntityId.ToString()));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.strUserName));
            identity.AddClaim(new Claim("i21.Company", Security.GetCompanyName()));
            identity.AddClaim(new Claim("i21.UserId", user.intEntityUserSecurityId.ToString()));
            // Holds "True" when the model's contact id is above 0, which SetContactInfo sets from
            // the first contact link.
            identity.AddClaim(new Claim("i21.IsContact", (user.ContactContactId > 0).ToString()));
            identity.AddClaim(new Claim("i21.ContactParentId", (user.ContactParentId.HasValue ? user.ContactParentId.Value :  0).ToString()));
            // Reading MultiCompanyId here queries the database the first time this instance needs
            // it.
            identity.AddClaim(new Claim("i21.MultiCompanyId", MultiCompanyId.ToString()));
            identity.AddClaim(new Claim("i21.BookPermissions", isMultiCompany ? JsonConvert.SerializeObject(user.tblSMUserSecurityBookPermissions) : "" ));
            identity.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", "http://www.w3.org/2001/XMLSchema#string"));

            var props = new AuthenticationProperties(new Dictionary<string, string>
            {
                {
                    "userName", user.strUserName
                }
            })
            {
                IssuedUtc = DateTime.UtcNow,
                ExpiresUtc = DateTime.UtcNow.Add(expiration)
            };

            var ticket = new AuthenticationTicket(identity, props);
            return Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);
        }

        /// <summary>
        /// Rebuilds a token with the same claims and the original issue and expiry times, replacing
        /// only i21.ContactParentId with the value from dict. dict must contain that key. The token
        /// must still unprotect, because otherwise the claim lookups return null and creating a
        /// Claim with a null value throws. Each lookup unprotects the token again.
        /// </summary>
        public string UpdateLocalAccessToken(string token, Dictionary<string, string> dict)
        {
            var userName = GetAuthTokenClaim(token, ClaimTypes.Name); //username

            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, GetAuthTokenClaim(token, ClaimTypes.NameIdentifier)));
            identity.AddClaim(new Claim(ClaimTypes.Name, userName));
            identity.AddClaim(new Claim("i21.Company", GetAuthTokenClaim(token, "i21.Company")));
            identity.AddClaim(new Claim("i21.UserId", GetAuthTokenClaim(token, "i21.UserId")));
            identity.AddClaim(new Claim("i21.IsContact", GetAuthTokenClaim(token, "i21.IsContact")));
            identity.AddClaim(new Claim("i21.ContactParentId", dict["i21.ContactParentId"]));
            identity.AddClaim(new Claim("i21.MultiCompanyId", GetAuthTokenClaim(token, "i21.MultiCompanyId")));
            identity.AddClaim(new Claim("i21.BookPermissions", GetAuthTokenClaim(token, "i21.BookPermissions")));
            identity.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", "http://www.w3.org/2001/XMLSchema#string"));

            // IssuedUtc and ExpiresUtc are copied unchanged, so rewriting a token does not extend
            // its life.
            var issuedUtc = GetAuthTokenProperty<DateTimeOffset>(token, "IssuedUtc").UtcDateTime;
            var expiresUtc = GetAuthTokenProperty<DateTimeOffset>(token, "ExpiresUtc").UtcDateTime;

            var props = new AuthenticationProperties(new Dictionary<string, string>
            {
                {
                    "userName", userName
                }
            })
            {
                IssuedUtc = issuedUtc,
                ExpiresUtc = expiresUtc
            };

            var ticket = new AuthenticationTicket(identity, props);
            return Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);
        }

        /// <summary>
        /// Performs the same rebuild as UpdateLocalAccessToken but keeps the contact parent id. It
        /// replaces i21.BookPermissions with the given list as JSON, or with an empty string when
        /// the list is empty.
        /// </summary>
        public string UpdateLocalAccessTokenByBookPermission(string token, ICollection<BookPermission> permissions)
        {
            var userName = GetAuthTokenClaim(token, ClaimTypes.Name); //username

            var isMultiCompany = permissions.Count() > 0;
            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, GetAuthTokenClaim(token, ClaimTypes.NameIdentifier)));
            identity.AddClaim(new Claim(ClaimTypes.Name, userName));
            identity.AddClaim(new Claim("i21.Company", GetAuthTokenClaim(token, "i21.Company")));
            identity.AddClaim(new Claim("i21.UserId", GetAuthTokenClaim(token, "i21.UserId")));
            identity.AddClaim(new Claim("i21.IsContact", GetAuthTokenClaim(token, "i21.IsContact")));
            identity.AddClaim(new Claim("i21.ContactParentId", GetAuthTokenClaim(token, "i21.ContactParentId")));
            identity.AddClaim(new Claim("i21.MultiCompanyId", GetAuthTokenClaim(token, "i21.MultiCompanyId")));
            identity.AddClaim(new Claim("i21.BookPermissions", isMultiCompany ? JsonConvert.SerializeObject(permissions) : ""));
            identity.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", "http://www.w3.org/2001/XMLSchema#string"));

            var issuedUtc = GetAuthTokenProperty<DateTimeOffset>(token, "IssuedUtc").UtcDateTime;
            var expiresUtc = GetAuthTokenProperty<DateTimeOffset>(token, "ExpiresUtc").UtcDateTime;

            var props = new AuthenticationProperties(new Dictionary<string, string>
            {
                {
                    "userName", userName
                }
            })
            {
                IssuedUtc = issuedUtc,
                ExpiresUtc = expiresUtc
            };

            var ticket = new AuthenticationTicket(identity, props);
            return Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);
        }

        /// <summary>
        /// Issues a five-minute access token carrying only the user id, name and company key, all
        /// taken from the principal.
        /// </summary>
        public string GenerateLocalAccessToken(IPrincipal user)
        {
            TimeSpan expiration = TimeSpan.FromMinutes(5);
            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Identity.GetUserId().ToString()));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.Identity.Name));
            identity.AddClaim(new Claim("i21.Company", Security.GetCompanyName()));
            identity.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", "http://www.w3.org/2001/XMLSchema#string"));

            var props = new AuthenticationProperties(new Dictionary<string, string>
            {
                {
                    "userName", user.Identity.Name
                }
            })
            {
                IssuedUtc = DateTime.UtcNow,
                ExpiresUtc = DateTime.UtcNow.Add(expiration)
            };

            var ticket = new AuthenticationTicket(identity, props);
            return Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);
        }

        /// <summary>
        /// Issues the same five-minute token as the principal overload, built from an
        /// ApplicationUser instead.
        /// </summary>
        public string GenerateLocalAccessToken(ApplicationUser user)
        {
            TimeSpan expiration = TimeSpan.FromMinutes(5);
            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
            identity.AddClaim(new Claim("i21.Company", Security.GetCompanyName()));
            identity.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", "http://www.w3.org/2001/XMLSchema#string"));

            var props = new AuthenticationProperties(new Dictionary<string, string>
            {
                {
                    "userName", user.UserName
                }
            })
            {
                IssuedUtc = DateTime.UtcNow,
                ExpiresUtc = DateTime.UtcNow.Add(expiration)
            };

            var ticket = new AuthenticationTicket(identity, props);
            return Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);
        }

        /// <summary>
        /// Issues a refresh token lasting two days plus the remember-me days, one day longer than
        /// the access token from the UserViewModel overload: a policy value of 7 gives 9 days
        /// against 8. It is protected with the refresh token format rather than the access token
        /// format.
        /// </summary>
        public async Task<string> GenerateRefreshToken(UserViewModel user)
        {
            int rememberDays = 1;
            var usr = await UserManager.FindByIdAsync(user.EntityId);
            if (usr != null)
            {
                rememberDays = usr.Security != null && usr.Security.Policy != null && usr.Security.Policy.intRememberMeExpiration != 0 ? usr.Security.Policy.intRememberMeExpiration : 1;
            }
            TimeSpan expiration = TimeSpan.FromDays(2 + rememberDays);

            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.EntityId.ToString()));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.strUserName));
            identity.AddClaim(new Claim("i21.Company", Security.GetCompanyName()));
            identity.AddClaim(new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", "ASP.NET Identity", "http://www.w3.org/2001/XMLSchema#string"));

            var props = new AuthenticationProperties(new Dictionary<string, string>
            {
                {
                    "userName", user.strUserName
                }
            })
            {
                IssuedUtc = DateTime.UtcNow,
                ExpiresUtc = DateTime.UtcNow.Add(expiration)
            };

            var ticket = new AuthenticationTicket(identity, props);
            return Startup.OAuthOptions.RefreshTokenFormat.Protect(ticket);
        }

        /// <summary>
        /// A token counts as valid when it unprotects and has an expiry later than the current UTC
        /// time; a token with no expiry counts as invalid.
        /// </summary>
        public bool IsAuthTokenValid(string authToken)
        {
            AuthenticationTicket ticket = Startup.OAuthOptions.AccessTokenFormat.Unprotect(authToken);
            if (ticket == null) return false;
            if (ticket.Properties.ExpiresUtc.HasValue)
            {
                if (ticket.Properties.ExpiresUtc.Value > DateTime.UtcNow)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a property of the ticket's AuthenticationProperties by name through reflection;
        /// for "ExpiresUtc" with T as DateTimeOffset, the stored value is unboxed. An invalid token
        /// gives default(T), while an unknown property name or a property whose value is null
        /// throws.
        /// </summary>
        public T GetAuthTokenProperty<T>(string authToken, string property)
        {
            AuthenticationTicket ticket = Startup.OAuthOptions.AccessTokenFormat.Unprotect(authToken);
            if (ticket == null) return default(T);
            return (T)ticket.Properties.GetType().GetProperty(property).GetValue(ticket.Properties);
        }

        /// <summary>
        /// Returns the value of the named claim, or null when the token does not unprotect or the
        /// claim is absent; SingleOrDefault throws if the claim appears more than once.
        /// </summary>
        public string GetAuthTokenClaim(string authToken, string claim)
        {
            AuthenticationTicket ticket = Startup.OAuthOptions.AccessTokenFormat.Unprotect(authToken);
            if (ticket == null) return null;
            return ticket.Identity.Claims.Where(c => c.Type == claim).Select(c => c.Value).SingleOrDefault();
        }

        /// <summary>
        /// Active Directory settings come from the current company's tblSMCompanyPreference and
        /// read as false or null when the row or value is missing.
        /// </summary>
        public bool IsADEnabled()
        {
            return ExecuteScalar<bool>(Security.GetCompanyName(), "SELECT ysnADEnabled FROM tblSMCompanyPreference");
        }

        public string GetADDomain()
        {
            return ExecuteScalar<string>(Security.GetCompanyName(), "SELECT strADDomain FROM tblSMCompanyPreference");
        }

        public string GetADGroup()
        {
            return ExecuteScalar<string>(Security.GetCompanyName(), "SELECT strADGroup FROM tblSMCompanyPreference");
        }

        /// <summary>
        /// True when at least one tblEMEntityToContact link names this entity as the contact and
        /// grants portal access.
        /// </summary>
        public bool IsContact(int entityId)
        {
            return ExecuteScalar<int>(Security.GetCompanyName(), "SELECT COUNT(*) FROM tblEMEntityToContact WHERE intEntityContactId = @entityId AND ysnPortalAccess = 1", new[] { new SqlParameter("@entityId", entityId) }) > 0;
        }

        /// <summary>
        /// Releases the repository the constructor created; the user and sign-in managers come from
        /// the OWIN context and are not disposed here.
        /// </summary>
        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
