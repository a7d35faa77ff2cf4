// Stand-in for IdentityModel.Client (IdentityModel 1.x): AuthorizeRequest building the OpenID Connect authorize URL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IdentityModel.Client
{
    public class AuthorizeRequest
    {
        readonly string _authorizeEndpoint;

        public AuthorizeRequest(string authorizeEndpoint)
        {
            if (string.IsNullOrEmpty(authorizeEndpoint)) throw new ArgumentNullException(nameof(authorizeEndpoint));
            _authorizeEndpoint = authorizeEndpoint;
        }

        public string Create(IDictionary<string, string> values)
        {
            // Uri.EscapeDataString turns a space into %20 where IdentityModel 1.x uses
            // WebUtility.UrlEncode and writes +, so "openid profile" comes out differently.
            var query = string.Join("&", values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            if (query.Length == 0) return _authorizeEndpoint;
            return _authorizeEndpoint + (_authorizeEndpoint.Contains("?") ? "&" : "?") + query;
        }

        public string CreateAuthorizeUrl(string clientId, string responseType, string scope = null, string redirectUri = null,
            string state = null, string nonce = null, string loginHint = null, string acrValues = null, string responseMode = null, object extra = null)
        {
            var values = new Dictionary<string, string>
            {
                ["client_id"] = clientId ?? throw new ArgumentNullException(nameof(clientId)),
                ["response_type"] = responseType ?? throw new ArgumentNullException(nameof(responseType)),
            };
            void Add(string key, string value) { if (!string.IsNullOrWhiteSpace(value)) values[key] = value; }
            Add("scope", scope);
            Add("redirect_uri", redirectUri);
            Add("state", state);
            Add("nonce", nonce);
            Add("login_hint", loginHint);
            Add("acr_values", acrValues);
            Add("response_mode", responseMode);
            foreach (var kv in ToPairs(extra)) Add(kv.Key, kv.Value);
            return Create(values);
        }

        static IEnumerable<KeyValuePair<string, string>> ToPairs(object extra)
        {
            if (extra == null) return Enumerable.Empty<KeyValuePair<string, string>>();
            if (extra is IEnumerable<KeyValuePair<string, string>> pairs) return pairs;
            return extra.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => new KeyValuePair<string, string>(p.Name, p.GetValue(extra)?.ToString()));
        }
    }
}
