using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Text;

namespace braneTra.Common
{
    public class SmsResult
    {
        public string Status { get; set; }
    }

    /// <summary>Posts text messages to the SMS gateway named by the SmsGatewayUrl setting.</summary>
    public static class SMS
    {
        public static SmsResult SendMessage(string to, string body, string from)
        {
            using (var client = new WebClient())
            {
                try
                {
                    var response = client.UploadValues(ConfigurationManager.AppSettings["SmsGatewayUrl"], new NameValueCollection { { "To", to }, { "From", from }, { "Body", body } });
                    return new SmsResult { Status = Encoding.UTF8.GetString(response) };
                }
                catch (WebException ex)
                {
                    return new SmsResult { Status = "failed: " + ex.Message };
                }
            }
        }
    }
}
