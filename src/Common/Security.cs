using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace braneTra.Common
{
    public enum RequestType
    {
        GET,
        POST,
        Post
    }

    /// <summary>
    /// Company, cookie, claim and encryption helpers shared by the site. Cookie values are kept
    /// together as one JSON object in the site's cookie.
    /// </summary>
    public static class Security
    {
        public static string CookieName
        {
            get
            {
                var path = HttpContext.Current?.Request.ApplicationPath ?? "/";
                return "i21" + new System.Text.RegularExpressions.Regex(@"[^\w]+").Replace(path.ToLower(), "_");
            }
        }

        public static string GetCompanyName()
        {
            var claim = GetIdentityClaim("i21.Company");
            if (!string.IsNullOrEmpty(claim)) return claim;
            var basic = GetBasicCredentials();
            if (basic != null && basic.Length > 2) return basic[2];
            // A page that names a company (the login, forgot-password and create-admin forms) works
            // on that company before the cookie holds it.
            var request = HttpContext.Current?.Request;
            var named = request?.QueryString["Company"] ?? (request != null && request.HttpMethod == "POST" ? request.Form["Company"] : null);
            if (!string.IsNullOrEmpty(named) && ConfigurationManager.ConnectionStrings[named] != null) return named;
            return GetCookieValue<string>("Company");
        }

        /// <summary>The user:password:company:id:id parts of a Basic Authorization header, or null.</summary>
        public static string[] GetBasicCredentials()
        {
            var header = HttpContext.Current?.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ")) return null;
            try { return Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':'); }
            catch (FormatException) { return null; }
        }

        public static string GetIdentityClaim(string type)
        {
            var identity = HttpContext.Current?.User?.Identity as ClaimsIdentity;
            return identity?.Claims.Where(c => c.Type == type || c.Type.EndsWith("." + type)).Select(c => c.Value).FirstOrDefault();
        }

        public static int GetEntityId()
        {
            int id;
            return int.TryParse(GetIdentityClaim(ClaimTypes.NameIdentifier), out id) ? id : 0;
        }

        public static string GetAuthorizationToken()
        {
            var header = HttpContext.Current?.Request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ") ? header.Substring(7) : null;
        }

        public static string GetBaseAddress()
        {
            var request = HttpContext.Current.Request;
            var path = request.ApplicationPath == "/" ? string.Empty : request.ApplicationPath;
            return request.Url.Scheme + "://" + request.Url.Authority + path;
        }

        public static int GetMultiCompanyIdFromDb()
        {
            var company = GetCompanyName();
            var setting = company == null ? null : ConfigurationManager.ConnectionStrings[company];
            if (setting == null) return 0;
            using (var conn = new SqlConnection(setting.ConnectionString))
            using (var cmd = new SqlCommand("SELECT intMultiCompanyId FROM tblSMMultiCompany WHERE strDatabaseName = @database", conn))
            {
                cmd.Parameters.AddWithValue("@database", conn.Database);
                try
                {
                    conn.Open();
                    var result = cmd.ExecuteScalar();
                    return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
                }
                catch (SqlException) { return 0; }
            }
        }

        private static JObject ReadCookie()
        {
            var context = HttpContext.Current;
            if (context == null) return new JObject();
            var name = CookieName;
            var cookie = context.Response.Cookies.AllKeys.Contains(name) ? context.Response.Cookies[name] : context.Request.Cookies[name];
            if (cookie == null || string.IsNullOrEmpty(cookie.Value)) return new JObject();
            try { return JObject.Parse(HttpUtility.UrlDecode(cookie.Value)); }
            catch (JsonException) { return new JObject(); }
        }

        public static T GetCookieValue<T>(string name)
        {
            var token = ReadCookie()[name];
            if (token != null && token.Type != JTokenType.Null)
            {
                try
                {
                    if (token.Type == JTokenType.String && typeof(T) != typeof(string))
                        return JsonConvert.DeserializeObject<T>(token.Value<string>());
                    return token.ToObject<T>();
                }
                catch (JsonException) { }
                catch (FormatException) { }
            }
            // A missing list starts empty, so callers can add to it.
            return typeof(T) != typeof(string) && typeof(System.Collections.IList).IsAssignableFrom(typeof(T)) ? Activator.CreateInstance<T>() : default(T);
        }

        public static void SetCookieValue<T>(string name, T value, HttpCookie cookie = null)
        {
            var context = HttpContext.Current;
            var values = cookie != null && !string.IsNullOrEmpty(cookie.Value) ? JObject.Parse(HttpUtility.UrlDecode(cookie.Value)) : ReadCookie();
            values[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            var result = new HttpCookie(CookieName, HttpUtility.UrlEncode(values.ToString(Formatting.None)))
            {
                HttpOnly = true,
                Path = "/",
                Expires = DateTime.Now.AddYears(1)
            };
            context.Response.Cookies.Set(result);
        }

        public static void SetCookieValue(string name, string value)
        {
            SetCookieValue<string>(name, value);
        }

        public static void DeleteCookieValue(string name)
        {
            var values = ReadCookie();
            if (values.Remove(name))
            {
                var context = HttpContext.Current;
                context.Response.Cookies.Set(new HttpCookie(CookieName, HttpUtility.UrlEncode(values.ToString(Formatting.None))) { HttpOnly = true, Path = "/", Expires = DateTime.Now.AddYears(1) });
            }
        }

        private static byte[] AesKey
        {
            get { return SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["AesPassphrase"] ?? string.Empty)); }
        }

        /// <summary>AES-256-CBC with a random IV stored before the cipher text, as Base64.</summary>
        public static string AesEncrypt(string plainText)
        {
            if (plainText == null) return null;
            using (var aes = Aes.Create())
            {
                aes.Key = AesKey;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var data = Encoding.UTF8.GetBytes(plainText);
                    var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                }
            }
        }

        /// <summary>Returns null for text that is not an AesEncrypt result.</summary>
        public static string AesDecrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return null;
            try
            {
                var all = Convert.FromBase64String(cipherText);
                using (var aes = Aes.Create())
                {
                    aes.Key = AesKey;
                    aes.IV = all.Take(16).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(all, 16, all.Length - 16));
                }
            }
            catch (FormatException) { return null; }
            catch (CryptographicException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Calls the site's own module API at GetBaseAddress() + "/" + path with the token as Bearer
        /// (or the given headers), JSON in and out. A failed call gives default(T).
        /// </summary>
        public static async Task<T> RequestAsync<T>(RequestType type, string path, object body, string token = null, bool noCache = false, Dictionary<string, string> headers = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(type == RequestType.GET ? HttpMethod.Get : HttpMethod.Post, GetBaseAddress() + "/" + path);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The call is made for the browser's request, so it carries that browser's user agent.
                request.Headers.TryAddWithoutValidation("User-Agent", HttpContext.Current?.Request.UserAgent);
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (noCache) request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                if (headers != null)
                    foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (type != RequestType.GET)
                    request.Content = new StringContent(body == null ? string.Empty : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(request).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(content)) return default(T);
                return JsonConvert.DeserializeObject<T>(content);
            }
        }
    }
}
