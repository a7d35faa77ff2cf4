/*
 * Extends the OWIN OpenID Connect handler so that writing a new nonce cookie first removes surplus
 * older ones. RememberNonce gathers the request's nonce-prefixed cookies.
 * GetListOlderCookiesToRemove reads a timestamp from each value through GetUnprotectedNonce, keeps
 * the newest and returns the rest. RememberNonce deletes those cookies, then lets the base class
 * store the new nonce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.IdentityModel.Protocols;
using Microsoft.Owin.Security;
using System.Text;

namespace braneTra.Web.IdSvr
{
    public class OidcAuthenticationHandler : OpenIdConnectAuthenticationHandler
    {
        /// <summary>
        /// Pruning starts only at this many nonce cookies, and at most this many of the newest
        /// survive it.
        /// </summary>
        readonly int MaxNumberOfNonceCookies = 4;
        public OidcAuthenticationHandler(ILogger logger) : base(logger)
        { }

        protected override void RememberNonce(OpenIdConnectMessage message, string nonce)
        {
            var oldNonces = Request
                .Cookies
                .Where(kvp => kvp.Key.StartsWith("OpenIdConnect.nonce"))
                .ToList();

            oldNonces = GetListOlderCookiesToRemove(oldNonces);

            if (oldNonces != null && oldNonces.Any())
            {
                var cookieOptions = new CookieOptions
                {
                    HttpOnly = true,
                    Secure = Request.IsSecure
                };
                foreach (var oldItem in oldNonces)
                {                    
                    Response.Cookies.Delete(oldItem.Key, cookieOptions);
                }
            }

            // Runs whether or not anything was deleted, so the new nonce is always stored after
            // pruning.
            base.RememberNonce(message, nonce);
        }

        /// <summary>
        /// Undoes the cookie encoding: base64, then UTF-8, then the options' state format. It
        /// returns the entry under "N", or null when the properties or that entry are missing.
        /// </summary>
        private string GetUnprotectedNonce(string val)
        {
            var bytes = Convert.FromBase64String(val);
            var str = Encoding.UTF8.GetString(bytes);
            var prop = Options.StateDataFormat.Unprotect(str);
            if (prop == null)
                return null;

            if (prop.Dictionary == null || !prop.Dictionary.ContainsKey("N"))
                return null;

            return prop.Dictionary["N"];
        }

        private List<KeyValuePair<string,string>> GetListOlderCookiesToRemove(List<KeyValuePair<string, string>> oldNonces)
        {
            // Below the limit it returns null, which RememberNonce treats as nothing to delete.
            if (oldNonces == null || oldNonces.Count < MaxNumberOfNonceCookies)
            {
                return null;
            }

            var nonceExpirations = new Dictionary<string, DateTime>();
            if (oldNonces.Any())
            {
                foreach (var oldItem in oldNonces)
                {
                    var unprotectedValue = GetUnprotectedNonce(oldItem.Value);
                    if (string.IsNullOrWhiteSpace(unprotectedValue))
                        continue;

                    var parts = unprotectedValue.Split('.');
                    if (parts.Length > 1)
                    {
                        // The text before the first dot is read as a UTC tick count. Values with
                        // no dot get no entry, and neither do values that could not be
                        // unprotected.
                        nonceExpirations.Add(oldItem.Key, new DateTime(long.Parse(parts[0]), DateTimeKind.Utc));
                    }
                }

                if (nonceExpirations.Any())
                {
                    // Keeps the keys with the latest timestamps. All other cookies stay in the
                    // returned list for deletion, unreadable ones included; with six readable
                    // cookies, the two oldest are returned.
                    var listOfCookieKeys = nonceExpirations
                                            .OrderByDescending(x => x.Value)
                                            .Take(MaxNumberOfNonceCookies)
                                            .Select(x => x.Key)
                                            .ToList();

                    if (listOfCookieKeys.Any())
                    {
                        oldNonces = oldNonces.Where(x => !listOfCookieKeys.Contains(x.Key)).ToList();
                    }
                }
            }
            // If no value was readable, the list comes back unchanged and every matching cookie is
            // deleted.
            return oldNonces;
        }
    }
}
