using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace braneTra.Web.Tests
{
    /// <summary>A browser on the running site (cookies kept, redirects not followed) and the demo company's database.</summary>
    public class Site : IDisposable
    {
        public static readonly string Url = ConfigurationManager.AppSettings["SiteUrl"];
        public static readonly string Root = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
        public readonly CookieContainer Cookies = new CookieContainer();
        public readonly HttpClient Client;

        static Site()
        {
            // The demo company: its name, environment and the local mail sink as its SMTP server.
            if (Scalar("SELECT COUNT(*) FROM tblSMCompanySetup").ToString() == "0")
                Scalar("INSERT INTO tblSMCompanySetup (strCompanyName, ysnGlobalLogo) VALUES ('Demo Company', 0)");
            if (Scalar("SELECT COUNT(*) FROM tblSMCompanyPreference").ToString() == "0")
                Scalar("INSERT INTO tblSMCompanyPreference (strEnvironmentType) VALUES ('Test')");
            Scalar("UPDATE tblSMCompanyPreference SET strSMTPHost = '127.0.0.1', intSMTPPort = 2525, strSMTPUserName = 'mailer', strSMTPPassword = 'secret', strSMTPFromEmail = 'noreply@example.test', strSMTPFromName = 'Demo Company', strSMTPSsl = 'false'");
        }

        /// <summary>The newest mail the local mail sink received for that address, or null.</summary>
        public static string LastMail(string to)
        {
            var folder = System.IO.Path.Combine(Root, ".data", "mail", "new");
            if (!System.IO.Directory.Exists(folder)) return null;
            return new System.IO.DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => System.IO.File.ReadAllText(f.FullName)).FirstOrDefault(m => m.Contains("To: " + to));
        }

        public Site()
        {
            Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false, UseCookies = true }) { BaseAddress = new Uri(Url) };
            Client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
        }

        /// <summary>
        /// Makes a change that restarts the site, then sends nothing until the old application domain has
        /// unloaded: under Mono a request that reaches it as it unloads is cut off or never answered, and the
        /// cut-off request's execution timer later aborts whatever request then runs on its thread.
        /// </summary>
        public static void Restart(Action change)
        {
            change();
            System.Threading.Thread.Sleep(5000);
        }

        public async Task<HttpResponseMessage> Get(string path) => await Client.GetAsync(path);

        public async Task<string> GetText(string path) => await (await Client.GetAsync(path)).Content.ReadAsStringAsync();

        /// <summary>Posts the form fields with the anti-forgery token of the page at formPath.</summary>
        public async Task<HttpResponseMessage> PostForm(string formPath, string postPath, params string[] fields)
        {
            var page = await GetText(formPath);
            var values = new List<KeyValuePair<string, string>>();
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            if (token.Success) values.Add(new KeyValuePair<string, string>("__RequestVerificationToken", token.Groups[1].Value));
            for (int i = 0; i < fields.Length; i += 2) values.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return await Client.PostAsync(postPath, new FormUrlEncodedContent(values));
        }

        public Task<HttpResponseMessage> Login(string user, string password, bool remember = false) =>
            PostForm("/Account/Login", "/Account/Login", "Company", "demo", "Email", user, "Password", password, "RememberMe", remember ? "true" : "false");

        public static object Scalar(string sql, params object[] args)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["demo"].ConnectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        private static int _next = Environment.TickCount & 0xFFFF;

        /// <summary>Makes a user with its entity, credential and user security rows; returns its entity id.</summary>
        public static int CreateUser(string userName, string password, int? policyId = null, bool disabled = false)
        {
            var id = Convert.ToInt32(Scalar("INSERT INTO tblEMEntity (strName, strEmail, ysnActive) VALUES (@p0, @p1, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", userName, userName + "@example.test"));
            Scalar("INSERT INTO tblEMEntityCredential (intEntityId, strUserName, strPassword, strSecurityStamp) VALUES (@p0, @p1, @p2, @p3)", id, userName, Common.Security.AesEncrypt(password), Guid.NewGuid().ToString());
            Scalar("INSERT INTO tblEMEntityToContact (intEntityId, intEntityContactId, ysnDefaultContact) VALUES (@p0, @p0, 1)", id);
            Scalar("INSERT INTO tblSMUserSecurity (intEntityId, strUserName, strFirstName, intUserRoleID, intSecurityPolicyId, ysnDisabled) VALUES (@p0, @p1, @p1, @p2, @p3, @p4)", id, userName, AdminRole(), policyId, disabled);
            // A history entry, so the first sign-in is not taken for a first-time password.
            Scalar("INSERT INTO tblSMUserSecurityPasswordHistory (intEntityId, strPassword, dtmDateChange) VALUES (@p0, @p1, @p2)", id, password, DateTime.UtcNow);
            return id;
        }

        /// <summary>Signs a new user in and returns its name.</summary>
        public async Task<string> SignInNewUser(string prefix = "u")
        {
            var name = NewName(prefix);
            CreateUser(name, "Secret-1");
            await Login(name, "Secret-1");
            return name;
        }

        public static int AdminRole()
        {
            var id = Scalar("SELECT MIN(intUserRoleID) FROM tblSMUserRole");
            if (id != null && id != DBNull.Value) return Convert.ToInt32(id);
            return Convert.ToInt32(Scalar("INSERT INTO tblSMUserRole (strName, strRoleType, ysnAdmin) VALUES ('ADMIN', 'Administrator', 1); SELECT CAST(SCOPE_IDENTITY() AS INT)"));
        }

        public static string NewName(string prefix) => prefix + System.Threading.Interlocked.Increment(ref _next);

        public void Dispose() => Client.Dispose();
    }
}
