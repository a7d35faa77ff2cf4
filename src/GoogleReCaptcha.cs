/*
 * Reads the reCAPTCHA site and secret keys from appSettings and checks a client response against
 * Google's siteverify service, returning its success flag.
 */
using System;
using System.Configuration;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace braneTra.Web
{
    public class GoogleReCaptcha
    {
        private const string SITE_KEY = "GoogleSiteKey";
        private const string SECRET_KEY = "GoogleSecretKey";

        /// <summary>
        /// Reading the key throws when the setting is missing or empty.
        /// </summary>
        public string SiteKey { get { return GetKeyValue(SITE_KEY); } }

        public static async Task<bool> IsValidResponse(string response)
        {
            string secret = GetKeyValue(SECRET_KEY);
            // An empty response returns false before any network call.
            if (string.IsNullOrEmpty(response) || string.IsNullOrEmpty(secret)) { return false; }

            string result;
            using (var client = new WebClient())
                result = await client.DownloadStringTaskAsync(new Uri(string.Format("https://www.google.com/recaptcha/api/siteverify?secret={0}&response={1}", secret, response)));

            var serializer = new JavaScriptSerializer();
            var captchaResponse = serializer.Deserialize<GoogleVerificationResponse>(result);

            // Only the success field of the JSON reply is read; other fields are ignored.
            return captchaResponse.success;
        }
        
        private static string GetKeyValue(string keyName)
        {
            string key = ConfigurationManager.AppSettings[keyName];
            if (string.IsNullOrEmpty(key))
            {
                // A missing or empty setting raises a plain Exception that names the key.
                throw new Exception(String.Format("{0} does not exist in Web.config", keyName));
            }

            return key;
        }
    }

    public class GoogleVerificationResponse
    {
        public bool success { get; set; }
    }
}
