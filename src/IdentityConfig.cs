/*
 * Identity message services: email goes through Mailer.Send together with the company name passed
 * to the constructor, and SMS goes through SMS.SendMessage. Both send synchronously and return an
 * already completed task.
 */
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using System.Diagnostics;
using braneTra.Common;
using System.Net.Mail;

namespace braneTra.Web
{
    public class EmailService : IIdentityMessageService
    {
        private string _company;
        public EmailService(string company)
        {
            _company = company;
        }

        public Task SendAsync(IdentityMessage message)
        {
            Mailer.Send(message.Subject, message.Body, message.Destination, _company);
            return Task.FromResult(0);
        }
    }

    public class SmsService : IIdentityMessageService
    {
        public Task SendAsync(IdentityMessage message)
        {
            // This changes ServicePointManager for the whole process, so all later outgoing
            // connections use these protocol versions, not just this send.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            // The destination is expected without a plus sign: "12345" is sent as "+12345".
            var result = SMS.SendMessage(string.Format("+{0}", message.Destination), 
                message.Body, "");

            // The send result is only traced; a failed send does not throw.
            Trace.TraceInformation(result.Status);
            return Task.FromResult(0);
        }
    }
}
