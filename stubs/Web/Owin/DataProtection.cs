// Stand-in for Microsoft.Owin.Security.DataProtection (IDataProtector, app.CreateDataProtector) and Microsoft.Owin.Security.DataHandler (TicketDataFormat): AES-CBC + HMAC-SHA256 under a per-application secret kept in App_Data.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.DataHandler.Serializer;
using Microsoft.Owin.Security.DataProtection;
using Owin;

namespace Microsoft.Owin.Security.DataProtection
{
    /// <summary>
    /// Text protection for cookies and tokens: SecureDataFormat serializes a value, protects the
    /// bytes and encodes them as URL-safe text, and reverses these steps to read it back.
    /// Protectors come from the provider stored in the app builder's properties, so middleware that
    /// asks for the same purposes gets the same keys. Protected data is a 16-byte IV, then the
    /// ciphertext, then a 32-byte tag. Since padding always adds at least one 16-byte block,
    /// anything under 64 bytes is refused.
    /// </summary>
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    /// <summary>
    /// Keys derived from one application secret and the purposes: AES-256-CBC with a random IV, then
    /// HMAC-SHA256 over IV and ciphertext. The secret (64 random bytes) is App_Data/owin-data-protection.key,
    /// made on first use, so cookies and tokens outlive a restart. (Mono's MachineKey.Protect keeps
    /// its generated keys per process.)
    /// </summary>
    public class AppDataProtectionProvider : IDataProtectionProvider
    {
        private static readonly Lazy<byte[]> DefaultSecret = new Lazy<byte[]>(LoadSecret);
        private readonly byte[] _secret;

        public AppDataProtectionProvider() : this(DefaultSecret.Value) { }
        public AppDataProtectionProvider(byte[] secret) { _secret = secret ?? throw new ArgumentNullException(nameof(secret)); }

        public IDataProtector Create(params string[] purposes) => new Protector(_secret, string.Join("\0", purposes ?? new string[0]));

        private static byte[] LoadSecret()
        {
            string root = null;
            try { root = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath; } catch (Exception) { }
            var path = Path.Combine(root ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data", "owin-data-protection.key");
            try
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var temp = path + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllText(temp, Convert.ToBase64String(RandomBytes(64)));
                    try { File.Move(temp, path); } catch (IOException) { File.Delete(temp); } // made by another process meanwhile
                }
                return Convert.FromBase64String(File.ReadAllText(path).Trim());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                Trace.TraceWarning("Data protection key {0} is not usable ({1}); using a key for this process only.", path, ex.Message);
                return RandomBytes(64);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private sealed class Protector : IDataProtector
        {
            private readonly byte[] _encryptionKey, _validationKey;

            public Protector(byte[] secret, string purpose)
            {
                using (var hmac = new HMACSHA256(secret))
                {
                    _encryptionKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("encryption\0" + purpose));
                    _validationKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("validation\0" + purpose));
                }
            }

            public byte[] Protect(byte[] userData)
            {
                using (var aes = Aes.Create())
                using (var hmac = new HMACSHA256(_validationKey))
                {
                    aes.Key = _encryptionKey;
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        var body = aes.IV.Concat(encryptor.TransformFinalBlock(userData, 0, userData.Length)).ToArray();
                        return body.Concat(hmac.ComputeHash(body)).ToArray();
                    }
                }
            }

            /// <summary>Throws CryptographicException for data not protected with this secret and purpose.</summary>
            public byte[] Unprotect(byte[] protectedData)
            {
                if (protectedData.Length < 16 + 16 + 32) throw new CryptographicException("The protected data is too short.");
                int length = protectedData.Length - 32, diff = 0;
                using (var hmac = new HMACSHA256(_validationKey))
                {
                    var mac = hmac.ComputeHash(protectedData, 0, length);
                    for (int i = 0; i < 32; i++) diff |= mac[i] ^ protectedData[length + i];
                }
                if (diff != 0) throw new CryptographicException("The protected data failed validation.");
                using (var aes = Aes.Create())
                {
                    aes.Key = _encryptionKey;
                    aes.IV = protectedData.Take(16).ToArray();
                    using (var decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(protectedData, 16, length - 16);
                }
            }
        }
    }

    public static class AppBuilderExtensions
    {
        public static void SetDataProtectionProvider(this IAppBuilder app, IDataProtectionProvider provider) => app.Properties["security.DataProtectionProvider"] = provider;

        /// <summary>The provider the host set, else the App_Data one.</summary>
        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            // Katana's GetDataProtectionProvider returns null when the host set no provider. This
            // stub instead creates the App_Data provider and stores it, so later calls on the same
            // builder share it.
            if (app.Properties.TryGetValue("security.DataProtectionProvider", out var value) && value is IDataProtectionProvider provider) return provider;
            app.SetDataProtectionProvider(provider = new AppDataProtectionProvider());
            return provider;
        }

        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes) => app.GetDataProtectionProvider().Create(purposes);
    }
}

namespace Microsoft.Owin.Security.DataHandler.Encoder
{
    public interface ITextEncoder
    {
        string Encode(byte[] data);
        byte[] Decode(string text);
    }

    /// <summary>Base64 with '-' and '_' and no padding: safe in cookies, headers and URLs.</summary>
    public class Base64UrlTextEncoder : ITextEncoder
    {
        public string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public byte[] Decode(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler.Serializer
{
    public interface IDataSerializer<TModel>
    {
        byte[] Serialize(TModel model);
        TModel Deserialize(byte[] data);
    }

    /// <summary>
    /// GZip-compressed binary ticket: the identity (authentication type, name and role claim types,
    /// each claim with its value type, issuer and original issuer), then the properties dictionary.
    /// </summary>
    public class TicketSerializer : IDataSerializer<AuthenticationTicket>
    {
        /// <summary>
        /// Katana's TicketSerializer uses another version number and layout, and it also writes a
        /// BootstrapContext token. Tickets written by one are therefore not read by the other, and
        /// Deserialize returns null on a version mismatch.
        /// </summary>
        private const int FormatVersion = 1;

        public byte[] Serialize(AuthenticationTicket model)
        {
            var memory = new MemoryStream();
            using (var writer = new BinaryWriter(new GZipStream(memory, CompressionLevel.Optimal), Encoding.UTF8))
            {
                // Katana's serializer needs an identity. Here a null Identity is written as an
                // empty one, which lets PropertiesDataFormat store properties alone, and such
                // tickets come back with an empty, non-null identity.
                var identity = model.Identity ?? new ClaimsIdentity();
                writer.Write(FormatVersion);
                writer.Write(identity.AuthenticationType ?? "");
                writer.Write(identity.NameClaimType);
                writer.Write(identity.RoleClaimType);
                var claims = identity.Claims.ToList();
                writer.Write(claims.Count);
                foreach (var claim in claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                    writer.Write(claim.ValueType);
                    writer.Write(claim.Issuer);
                    writer.Write(claim.OriginalIssuer);
                }
                writer.Write(model.Properties.Dictionary.Count);
                foreach (var kv in model.Properties.Dictionary)
                {
                    writer.Write(kv.Key);
                    writer.Write(kv.Value ?? "");
                }
            }
            return memory.ToArray();
        }

        public AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
            {
                if (reader.ReadInt32() != FormatVersion) return null;
                var type = reader.ReadString();
                var identity = new ClaimsIdentity(null, type.Length == 0 ? null : type, reader.ReadString(), reader.ReadString());
                for (int i = reader.ReadInt32(); i > 0; i--)
                    identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), identity));
                var properties = new AuthenticationProperties();
                for (int i = reader.ReadInt32(); i > 0; i--) properties.Dictionary[reader.ReadString()] = reader.ReadString();
                return new AuthenticationTicket(identity, properties);
            }
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    /// <summary>serialize → protect → encode; Unprotect gives default(TData) for anything it cannot read back.</summary>
    public class SecureDataFormat<TData> : ISecureDataFormat<TData>
    {
        private readonly IDataSerializer<TData> _serializer;
        private readonly IDataProtector _protector;
        private readonly ITextEncoder _encoder;

        public SecureDataFormat(IDataSerializer<TData> serializer, IDataProtector protector, ITextEncoder encoder)
        {
            _serializer = serializer;
            _protector = protector ?? throw new ArgumentNullException(nameof(protector));
            _encoder = encoder;
        }

        public string Protect(TData data) => _encoder.Encode(_protector.Protect(_serializer.Serialize(data)));

        public TData Unprotect(string protectedText)
        {
            try
            {
                return string.IsNullOrEmpty(protectedText) ? default(TData) : _serializer.Deserialize(_protector.Unprotect(_encoder.Decode(protectedText)));
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is IOException || ex is InvalidDataException || ex is ArgumentException)
            {
                // Katana's SecureDataFormat returns default for any exception. This stub catches
                // only the listed types, so an exception of any other type reaches the caller.
                return default(TData);
            }
        }
    }

    public class TicketDataFormat : SecureDataFormat<AuthenticationTicket>
    {
        public TicketDataFormat(IDataProtector protector) : base(new TicketSerializer(), protector, new Base64UrlTextEncoder()) { }
    }
}
