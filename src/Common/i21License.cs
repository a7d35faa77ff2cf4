using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace braneTra.Common
{
    /// <summary>
    /// The company's licence as the licence server (LicenseServerUrl setting) reports it. A refused
    /// or failed request leaves the company unlicensed.
    /// </summary>
    public class i21License
    {
        public bool ysnInvalid { get; set; }
        public bool ysnLicenseAvailable { get; set; }
        public bool ysnLicenseExpired { get; set; }
        public bool ysnSupportExpired { get; set; }
        public int intDaysBeforeLicenseExpiration { get; set; }
        public int intDaysBeforeSupportExpiration { get; set; }
        public int intNumberOfAdmin { get; set; }
        public List<string> lstModules { get; set; }

        public i21License()
        {
            var company = Security.GetCompanyName();
            using (var client = new WebClient())
            {
                try
                {
                    var json = client.DownloadString(ServerUrl + "/license?company=" + Uri.EscapeDataString(company ?? string.Empty));
                    JsonConvert.PopulateObject(json, this);
                }
                catch (WebException)
                {
                    ysnLicenseAvailable = false;
                }
            }
        }

        private static string ServerUrl
        {
            get { return ConfigurationManager.AppSettings["LicenseServerUrl"]; }
        }

        public async Task<bool> CheckIfLicensed(string module, string token)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                try
                {
                    var response = await client.GetAsync(ServerUrl + "/license/module?company=" + Uri.EscapeDataString(Security.GetCompanyName() ?? string.Empty) + "&module=" + Uri.EscapeDataString(module));
                    return response.IsSuccessStatusCode && JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
                }
                catch (HttpRequestException)
                {
                    return false;
                }
            }
        }
    }
}
