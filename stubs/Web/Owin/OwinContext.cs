// Stand-in for Microsoft.Owin: IOwinContext/OwinContext, IOwinRequest/IOwinResponse over the OWIN environment dictionary, PathString, QueryString, HostString, headers and cookies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>
    /// Every request and response property reads or writes a key of the OWIN environment
    /// dictionary. Each access builds fresh wrappers for headers, cookies, the query and the
    /// context, so nothing is cached. Header wrappers edit the environment's own dictionaries in
    /// place, and Set-Cookie strings are appended to the response headers as they are made.
    /// </summary>
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        IDictionary<string, object> Environment { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    /// <summary>A view of an OWIN environment; all state lives in the environment, so two views of one environment agree.</summary>
    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(this);
        }

        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
        public IDictionary<string, object> Environment { get; }
        /// <summary>
        /// A stored value of another type gives default(T) here, whereas Katana's Get casts and
        /// throws InvalidCastException. The request and response Get methods behave the same way.
        /// </summary>
        public T Get<T>(string key) => Environment.TryGetValue(key, out var v) && v is T t ? t : default(T);
        public IOwinContext Set<T>(string key, T value) { Environment[key] = value; return this; }
    }

    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        HostString Host { get; set; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        QueryString QueryString { get; set; }
        IReadableStringCollection Query { get; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        RequestCookieCollection Cookies { get; }
        string ContentType { get; set; }
        Stream Body { get; set; }
        string RemoteIpAddress { get; set; }
        IPrincipal User { get; set; }
        T Get<T>(string key);
        IOwinRequest Set<T>(string key, T value);
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment) { Environment = environment ?? throw new ArgumentNullException(nameof(environment)); }

        public IDictionary<string, object> Environment { get; }
        public IOwinContext Context => new OwinContext(Environment);
        public string Method { get => Get<string>("owin.RequestMethod"); set => Set("owin.RequestMethod", value); }
        public string Scheme { get => Get<string>("owin.RequestScheme"); set => Set("owin.RequestScheme", value); }
        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);
        public HostString Host { get => new HostString(Headers.Get("Host")); set => Headers.Set("Host", value.Value); }
        public PathString PathBase { get => new PathString(Get<string>("owin.RequestPathBase")); set => Set("owin.RequestPathBase", value.Value); }
        public PathString Path { get => new PathString(Get<string>("owin.RequestPath")); set => Set("owin.RequestPath", value.Value); }
        public QueryString QueryString { get => new QueryString(Get<string>("owin.RequestQueryString")); set => Set("owin.RequestQueryString", value.Value); }
        public IReadableStringCollection Query => new ReadableStringCollection(ParseQuery(Get<string>("owin.RequestQueryString")));
        public Uri Uri => new Uri(Scheme + Uri.SchemeDelimiter + Host.Value + PathBase.ToUriComponent() + Path.ToUriComponent() + QueryString.ToUriComponent());
        public IHeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.RequestHeaders"));
        public RequestCookieCollection Cookies => new RequestCookieCollection(Headers.Get("Cookie"));
        public string ContentType { get => Headers.Get("Content-Type"); set => Headers.Set("Content-Type", value); }
        public Stream Body { get => Get<Stream>("owin.RequestBody"); set => Set("owin.RequestBody", value); }
        public string RemoteIpAddress { get => Get<string>("server.RemoteIpAddress"); set => Set("server.RemoteIpAddress", value); }
        public IPrincipal User { get => Get<IPrincipal>("server.User"); set => Set("server.User", value); }
        public T Get<T>(string key) => Environment.TryGetValue(key, out var v) && v is T t ? t : default(T);
        public IOwinRequest Set<T>(string key, T value) { Environment[key] = value; return this; }

        private static Dictionary<string, string[]> ParseQuery(string query)
        {
            // Only '&' separates pairs here, while Katana's query parser also splits on ';'.
            return (query ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Select(kv => new { Name = Decode(kv[0]), Value = kv.Length > 1 ? Decode(kv[1]) : "" })
                .GroupBy(kv => kv.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(kv => kv.Value).ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        IHeaderDictionary Headers { get; }
        ResponseCookieCollection Cookies { get; }
        string ContentType { get; set; }
        Stream Body { get; set; }
        void OnSendingHeaders(Action<object> callback, object state);
        void Redirect(string location);
        void Write(string text);
        Task WriteAsync(string text);
        T Get<T>(string key);
        IOwinResponse Set<T>(string key, T value);
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment) { Environment = environment ?? throw new ArgumentNullException(nameof(environment)); }

        public IDictionary<string, object> Environment { get; }
        public IOwinContext Context => new OwinContext(Environment);
        public int StatusCode { get => Environment.TryGetValue("owin.ResponseStatusCode", out var v) && v is int code ? code : 200; set => Environment["owin.ResponseStatusCode"] = value; }
        public string ReasonPhrase { get => Get<string>("owin.ResponseReasonPhrase"); set => Set("owin.ResponseReasonPhrase", value); }
        public IHeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.ResponseHeaders"));
        public ResponseCookieCollection Cookies => new ResponseCookieCollection(Headers);
        public string ContentType { get => Headers.Get("Content-Type"); set => Headers.Set("Content-Type", value); }
        public Stream Body { get => Get<Stream>("owin.ResponseBody"); set => Set("owin.ResponseBody", value); }

        /// <summary>Registers a callback that the host runs just before the status and headers go out.</summary>
        public void OnSendingHeaders(Action<object> callback, object state)
        {
            var register = Get<Action<Action<object>, object>>("server.OnSendingHeaders") ?? throw new NotSupportedException("The host does not offer server.OnSendingHeaders.");
            register(callback, state);
        }

        public void Redirect(string location) { StatusCode = 302; Headers.Set("Location", location); }
        public void Write(string text) { var bytes = Encoding.UTF8.GetBytes(text ?? ""); Body.Write(bytes, 0, bytes.Length); }
        public Task WriteAsync(string text) { var bytes = Encoding.UTF8.GetBytes(text ?? ""); return Body.WriteAsync(bytes, 0, bytes.Length); }
        public T Get<T>(string key) => Environment.TryGetValue(key, out var v) && v is T t ? t : default(T);
        public IOwinResponse Set<T>(string key, T value) { Environment[key] = value; return this; }
    }

    /// <summary>The part of a path after the application root: empty or starting with '/'.</summary>
    public struct PathString : IEquatable<PathString>
    {
        public static readonly PathString Empty = new PathString("");

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/') throw new ArgumentException("The path must start with '/'.", nameof(value));
            Value = value;
        }

        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public string ToUriComponent() => HasValue ? string.Join("/", Value.Split('/').Select(Uri.EscapeDataString)) : "";

        public bool StartsWithSegments(PathString other)
        {
            var value = Value ?? ""; var prefix = other.Value ?? "";
            return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (value.Length == prefix.Length || value[prefix.Length] == '/');
        }

        public bool Equals(PathString other) => string.Equals(Value ?? "", other.Value ?? "", StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is PathString other && Equals(other);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? "");
        public override string ToString() => ToUriComponent();
        public static bool operator ==(PathString left, PathString right) => left.Equals(right);
        public static bool operator !=(PathString left, PathString right) => !left.Equals(right);
        public static PathString operator +(PathString left, PathString right) => new PathString((left.Value ?? "") + right.Value);
        public static string operator +(PathString left, QueryString right) => left.ToUriComponent() + right.ToUriComponent();
    }

    /// <summary>A query string without its leading '?'.</summary>
    public struct QueryString : IEquatable<QueryString>
    {
        public static readonly QueryString Empty = new QueryString("");
        public QueryString(string value) { Value = value; }
        public QueryString(string name, string value) { Value = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? ""); }
        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public string ToUriComponent() => HasValue ? "?" + Value : "";
        public bool Equals(QueryString other) => string.Equals(Value ?? "", other.Value ?? "", StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is QueryString other && Equals(other);
        public override int GetHashCode() => (Value ?? "").GetHashCode();
        public override string ToString() => ToUriComponent();
    }

    /// <summary>The Host header: host and optional port.</summary>
    public struct HostString
    {
        public HostString(string value) { Value = value; }
        public string Value { get; }
        public string ToUriComponent() => Value ?? "";
        public override string ToString() => ToUriComponent();
    }

    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        string this[string key] { get; }
        string Get(string key);
        IList<string> GetValues(string key);
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        public ReadableStringCollection(IDictionary<string, string[]> store) { Store = store ?? throw new ArgumentNullException(nameof(store)); }
        protected IDictionary<string, string[]> Store { get; }
        public string this[string key] => Get(key);
        public string Get(string key) => Store.TryGetValue(key, out var v) && v != null && v.Length > 0 ? string.Join(",", v) : null;
        public IList<string> GetValues(string key) => Store.TryGetValue(key, out var v) ? v : null;
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => Store.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
        void Append(string key, string value);
        void AppendValues(string key, params string[] values);
        void Set(string key, string value);
        void SetValues(string key, params string[] values);
    }

    /// <summary>Header access over the environment's case-insensitive name → values dictionary.</summary>
    public class HeaderDictionary : ReadableStringCollection, IHeaderDictionary
    {
        public HeaderDictionary(IDictionary<string, string[]> store) : base(store) { }

        public new string this[string key] { get => Get(key); set => Set(key, value); }
        string[] IDictionary<string, string[]>.this[string key] { get => Store[key]; set => Store[key] = value; }
        public void Append(string key, string value) => AppendValues(key, value);
        public void AppendValues(string key, params string[] values) => Store[key] = Store.TryGetValue(key, out var old) && old != null ? old.Concat(values).ToArray() : values;
        public void Set(string key, string value) { if (value == null) Store.Remove(key); else Store[key] = new[] { value }; }
        public void SetValues(string key, params string[] values) { if (values == null || values.Length == 0) Store.Remove(key); else Store[key] = values; }

        public ICollection<string> Keys => Store.Keys;
        public ICollection<string[]> Values => Store.Values;
        public int Count => Store.Count;
        public bool IsReadOnly => Store.IsReadOnly;
        public void Add(string key, string[] value) => Store.Add(key, value);
        public bool ContainsKey(string key) => Store.ContainsKey(key);
        public bool Remove(string key) => Store.Remove(key);
        public bool TryGetValue(string key, out string[] value) => Store.TryGetValue(key, out value);
        public void Add(KeyValuePair<string, string[]> item) => Store.Add(item);
        public void Clear() => Store.Clear();
        public bool Contains(KeyValuePair<string, string[]> item) => Store.Contains(item);
        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) => Store.CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<string, string[]> item) => Store.Remove(item);
    }

    /// <summary>The request's cookies from the Cookie header; the first of duplicate names wins.</summary>
    public class RequestCookieCollection : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>(StringComparer.Ordinal);

        public RequestCookieCollection(string cookieHeader)
        {
            foreach (var part in (cookieHeader ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                var name = Uri.UnescapeDataString(part.Substring(0, eq).Trim());
                if (!_cookies.ContainsKey(name)) _cookies[name] = Uri.UnescapeDataString(part.Substring(eq + 1).Trim().Trim('"'));
            }
        }

        public string this[string key] => key != null && _cookies.TryGetValue(key, out var v) ? v : null;
        public int Count => _cookies.Count;
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _cookies.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CookieOptions
    {
        public string Domain { get; set; }
        public string Path { get; set; } = "/";
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
    }

    /// <summary>Writes Set-Cookie response headers.</summary>
    public class ResponseCookieCollection
    {
        private readonly IHeaderDictionary _headers;
        public ResponseCookieCollection(IHeaderDictionary headers) { _headers = headers ?? throw new ArgumentNullException(nameof(headers)); }

        public void Append(string key, string value) => Append(key, value, new CookieOptions());

        public void Append(string key, string value, CookieOptions options)
        {
            var sb = new StringBuilder(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value ?? ""));
            if (!string.IsNullOrEmpty(options.Domain)) sb.Append("; domain=").Append(options.Domain);
            if (!string.IsNullOrEmpty(options.Path)) sb.Append("; path=").Append(options.Path);
            if (options.Expires.HasValue) sb.Append("; expires=").Append(options.Expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)).Append(" GMT");
            if (options.Secure) sb.Append("; secure");
            if (options.HttpOnly) sb.Append("; HttpOnly");
            _headers.AppendValues("Set-Cookie", sb.ToString());
        }

        public void Delete(string key) => Delete(key, new CookieOptions());

        /// <summary>Drops a Set-Cookie of this name written earlier in the response, then expires the cookie.</summary>
        public void Delete(string key, CookieOptions options)
        {
            var prefix = Uri.EscapeDataString(key) + "=";
            _headers.SetValues("Set-Cookie", (_headers.GetValues("Set-Cookie") ?? new string[0]).Where(v => !v.StartsWith(prefix, StringComparison.Ordinal)).ToArray());
            Append(key, "", new CookieOptions { Domain = options.Domain, Path = options.Path, Secure = options.Secure, HttpOnly = options.HttpOnly, Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
        }
    }
}
