// Stand-in for System.DirectoryServices.AccountManagement (not in Mono): PrincipalContext.ValidateCredentials as an LDAP simple bind through Mono's Novell.Directory.Ldap.
using System;
using System.Net.Sockets;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalContext : IDisposable
    {
        bool _disposed;

        /// <param name="name">The domain (Domain) or "host[:port]" of the directory server (ApplicationDirectory).</param>
        public PrincipalContext(ContextType contextType, string name)
        {
            if (!Enum.IsDefined(typeof(ContextType), contextType)) throw new ArgumentOutOfRangeException(nameof(contextType));
            ContextType = contextType;
            Name = name;
        }

        public ContextType ContextType { get; }
        public string Name { get; }

        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>True when a simple bind to the server with these credentials succeeds; false on a refused bind or an unreachable server.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
            // An empty password would be an anonymous bind, which proves nothing.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return false;
            if (ContextType == ContextType.Machine || string.IsNullOrWhiteSpace(Name)) return false;

            string host = Name.Trim();
            int port = LdapConnection.DEFAULT_PORT;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out var p)) { port = p; host = host.Substring(0, colon); }

            // "user" binds as user@domain; "user@domain", "DOMAIN\\user" and distinguished names ("cn=...") bind as given.
            string bindName = userName.IndexOfAny(new[] { '@', '\\', '=' }) >= 0 || ContextType != ContextType.Domain
                ? userName : userName + "@" + host;

            if (!Reachable(host, port)) return false;
            var conn = new LdapConnection();
            try
            {
                conn.Connect(host, port);
                conn.Bind(LdapConnection.Ldap_V3, bindName, password);
                return conn.Bound;
            }
            catch (Exception) { return false; }  // LdapException (invalid credentials, server down), socket errors
            finally
            {
                try { if (conn.Connected) conn.Disconnect(); } catch (Exception) { }
            }
        }

        bool Reachable(string host, int port)
        {
            using (var tcp = new TcpClient())
            {
                try
                {
                    var ar = tcp.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeout)) return false;
                    tcp.EndConnect(ar);
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        public void Dispose() => _disposed = true;
    }
}
