using System.Configuration;
using System.Data.SqlClient;
using System.Net;
using System.Net.Mail;

namespace braneTra.Common
{
    /// <summary>Sends mail through the SMTP settings kept in a company's tblSMCompanyPreference.</summary>
    public static class Mailer
    {
        public static void Send(string subject, string body, string to, string company)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings[company].ConnectionString))
            using (var cmd = new SqlCommand("SELECT TOP 1 strSMTPHost, intSMTPPort, strSMTPUserName, strSMTPPassword, strSMTPSsl, strSMTPFromEmail, strSMTPFromName FROM tblSMCompanyPreference", conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) throw new SmtpException("SMTP Setup was not found!");
                    using (var client = new SmtpClient(reader["strSMTPHost"] as string, System.Convert.ToInt32(reader["intSMTPPort"])))
                    {
                        client.EnableSsl = string.Equals(reader["strSMTPSsl"] as string, "true", System.StringComparison.OrdinalIgnoreCase);
                        client.Credentials = new NetworkCredential(reader["strSMTPUserName"] as string, reader["strSMTPPassword"] as string);
                        var message = new MailMessage(new MailAddress(reader["strSMTPFromEmail"] as string, reader["strSMTPFromName"] as string), new MailAddress(to))
                        {
                            Subject = subject,
                            Body = body
                        };
                        client.Send(message);
                    }
                }
            }
        }
    }
}
