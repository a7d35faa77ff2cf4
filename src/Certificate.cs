/*
 * Loads the signing certificate from a PFX file in an IdSvr folder under the parent of the
 * application's base directory, unlocked with the IdSvrCertificatePassword app setting.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace braneTra.Web
{
    internal static class Certificate
    {
        public static X509Certificate2 Get()
        {
            using (var stream = File.OpenRead(Directory.GetParent(System.AppDomain.CurrentDomain.BaseDirectory).FullName + @"\IdSvr\idsrv3test.pfx"))
                return new X509Certificate2(ReadStream(stream), System.Configuration.ConfigurationManager.AppSettings["IdSvrCertificatePassword"]);
        }

        private static byte[] ReadStream(Stream input)
        {
            var buffer = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                int read;
                // Copies in 16 KB chunks until Read returns 0, so a file of any length ends up
                // whole in the array.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
