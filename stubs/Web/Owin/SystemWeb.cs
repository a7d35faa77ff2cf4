// Stand-in for Microsoft.Owin.Host.SystemWeb: OwinHttpModule runs the OWIN pipeline inside the System.Web request pipeline; GetOwinContext() on HttpContext(Base)/HttpRequest(Base) and on HttpRequestMessage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Register under system.web/httpModules and system.webServer/modules. Once per app domain it
    /// finds [assembly: OwinStartup(typeof(X))], calls
    /// X.Configuration(IAppBuilder) and builds the middleware chain. Per request the chain runs at
    /// PostAuthenticateRequest; its end lets System.Web go on (MVC, Web API), and the code after
    /// "await next()" runs at EndRequest. Header work (cookie sign-in/out, the 401 → login
    /// redirect) runs just before the headers are sent: at PreSendRequestHeaders or EndRequest,
    /// whichever comes first.
    /// </summary>
    public sealed class OwinHttpModule : IHttpModule
    {
        private static readonly object Sync = new object();
        private static bool _started;
        private static OwinMiddleware _pipeline;
        private static Exception _startupError;

        public void Init(HttpApplication context)
        {
            // The whole chain is started at PostAuthenticateRequest. This stub never reads stage
            // markers, unlike Microsoft.Owin.Host.SystemWeb, which by default runs middleware that
            // has no stage marker at PreHandlerExecute.
            context.AddOnPostAuthenticateRequestAsync((s, e, cb, st) => Begin(s, cb, st, OnPostAuthenticateRequestAsync), End);
            context.AddOnEndRequestAsync((s, e, cb, st) => Begin(s, cb, st, OnEndRequestAsync), End);
            context.PreSendRequestHeaders += OnPreSendRequestHeaders;
            // Mono's System.Web sets no SynchronizationContext: without one, HttpContext.Current is lost after an await.
            context.BeginRequest += (s, e) => RequestSynchronizationContext.LeaveAny();
            context.PreRequestHandlerExecute += (s, e) => RequestSynchronizationContext.Enter(((HttpApplication)s).Context);
            context.PostRequestHandlerExecute += (s, e) => RequestSynchronizationContext.LeaveAny();
        }

        /// <summary>
        /// Starts an async pipeline step. A step that finishes at once calls back on the same thread,
        /// so System.Web goes on inline; one that finishes later calls back from a pool thread with
        /// HttpContext.Current set first (Mono resumes its pipeline on the callback's thread).
        /// </summary>
        private static IAsyncResult Begin(object sender, AsyncCallback callback, object state, Func<HttpApplication, Task> step)
        {
            var application = (HttpApplication)sender;
            var http = application.Context;
            Task task;
            try { task = step(application); }
            catch (Exception ex) { task = Task.FromException(ex); }
            var result = new StepResult(task, state, task.IsCompleted);
            if (task.IsCompleted) callback?.Invoke(result);
            else task.ContinueWith(_ => { HttpContext.Current = http; callback?.Invoke(result); }, TaskScheduler.Default);
            return result;
        }

        private static void End(IAsyncResult result) => ((StepResult)result).Task.GetAwaiter().GetResult();

        private sealed class StepResult : IAsyncResult
        {
            public StepResult(Task task, object state, bool completedSynchronously)
            {
                Task = task;
                AsyncState = state;
                CompletedSynchronously = completedSynchronously;
            }

            public Task Task { get; }
            public object AsyncState { get; }
            public bool CompletedSynchronously { get; }
            public bool IsCompleted => Task.IsCompleted;
            public WaitHandle AsyncWaitHandle => ((IAsyncResult)Task).AsyncWaitHandle;
        }

        public void Dispose() { }

        private static void EnsureStarted()
        {
            lock (Sync)
            {
                if (!_started)
                {
                    _started = true;
                    try { _pipeline = BuildPipeline(); }
                    catch (Exception ex) { _startupError = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex; }
                }
                if (_startupError != null) throw new InvalidOperationException("The OWIN startup failed: " + _startupError.Message, _startupError);
            }
        }

        private static OwinMiddleware BuildPipeline()
        {
            var assemblies = new List<Assembly>();
            try { assemblies.AddRange(System.Web.Compilation.BuildManager.GetReferencedAssemblies().Cast<Assembly>()); } catch (Exception) { } // not in a web host
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            var startup = assemblies.Distinct().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetCustomAttributes<OwinStartupAttribute>(); } catch (Exception) { return Enumerable.Empty<OwinStartupAttribute>(); } })
                .FirstOrDefault();
            // Here startup is found only through the OwinStartup attribute, and with none the stub
            // just traces a warning and runs no pipeline. The real host also checks the
            // owin:AppStartup app setting and a class named Startup, and fails at startup when it
            // finds none while automatic startup is on.
            if (startup == null)
            {
                Trace.TraceWarning("OwinHttpModule: no [assembly: OwinStartup] found; the OWIN pipeline is empty.");
                return null;
            }
            var method = startup.StartupType.GetMethod("Configuration", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(global::Owin.IAppBuilder) }, null)
                ?? throw new MissingMethodException(startup.StartupType.FullName, "Configuration");
            var builder = new AppBuilder();
            builder.Properties["host.AppName"] = System.Web.Hosting.HostingEnvironment.SiteName;
            builder.SetDataProtectionProvider(new AppDataProtectionProvider());
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(startup.StartupType), new object[] { builder });
            return builder.BuildMiddleware(new SystemWebExit());
        }

        private static async Task OnPostAuthenticateRequestAsync(HttpApplication application)
        {
            EnsureStarted(); // at the first request, not in Init: under Mono the request URL lacks its port during Init
            var request = OwinRequestState.For(new HttpContextWrapper(application.Context));
            if (_pipeline == null || request.ChainTask != null) return;
            var previous = RequestSynchronizationContext.Enter(application.Context);
            try { request.ChainTask = RunChain(request); }
            finally { RequestSynchronizationContext.Leave(previous); }
            var first = await Task.WhenAny(request.StageReached.Task, request.ChainTask);
            if (first == request.ChainTask)
            {
                await request.ChainTask; // a middleware answered the request (or failed): System.Web skips the handler
                application.CompleteRequest();
            }
        }

        /// <summary>Runs the chain on this thread up to its first real wait (normally: its end, where System.Web takes over).</summary>
        private static async Task RunChain(OwinRequestState request)
        {
            await _pipeline.Invoke(request.Context);
        }

        private static async Task OnEndRequestAsync(HttpApplication application)
        {
            var request = OwinRequestState.Find(new HttpContextWrapper(application.Context));
            if (request == null) return;
            request.RequestEnding.TrySetResult(null);
            if (request.ChainTask != null)
            {
                try { await request.ChainTask; }
                catch (Exception ex) { Trace.TraceError("OWIN pipeline failed after the request's handler: {0}", ex); }
            }
            request.SendHeaders();
        }

        private static void OnPreSendRequestHeaders(object sender, EventArgs e)
        {
            OwinRequestState.Find(new HttpContextWrapper(((HttpApplication)sender).Context))?.SendHeaders();
        }

        /// <summary>The end of the chain: lets System.Web go on and completes when the request ends.</summary>
        private sealed class SystemWebExit : OwinMiddleware
        {
            public SystemWebExit() : base(null) { }

            public override Task Invoke(IOwinContext context)
            {
                var request = context.Get<OwinRequestState>(OwinRequestState.StateKey);
                if (request == null) return Task.CompletedTask;
                request.StageReached.TrySetResult(null);
                return request.RequestEnding.Task;
            }
        }
    }

    /// <summary>
    /// Mono keeps HttpContext.Current in the illogical call context, which awaits drop. This context runs
    /// a request's await continuations with it set, and suppresses execution-context flow so that they
    /// do not run inside a captured ExecutionContext (which would hide it again).
    /// </summary>
    internal sealed class RequestSynchronizationContext : SynchronizationContext
    {
        private readonly HttpContext _http;
        private RequestSynchronizationContext(HttpContext http) { _http = http; }

        public static (SynchronizationContext Previous, bool Suppressed) Enter(HttpContext http)
        {
            var previous = Current;
            SetSynchronizationContext(new RequestSynchronizationContext(http));
            var suppress = !ExecutionContext.IsFlowSuppressed();
            if (suppress) ExecutionContext.SuppressFlow();
            return (previous, suppress);
        }

        public static void Leave((SynchronizationContext Previous, bool Suppressed) scope)
        {
            SetSynchronizationContext(scope.Previous);
            if (scope.Suppressed && ExecutionContext.IsFlowSuppressed()) ExecutionContext.RestoreFlow();
        }

        public static void LeaveAny() { if (Current is RequestSynchronizationContext) Leave((null, true)); }

        public override SynchronizationContext CreateCopy() => new RequestSynchronizationContext(_http);
        public override void Post(SendOrPostCallback d, object state) => ThreadPool.UnsafeQueueUserWorkItem(_ => Send(d, state), null);

        public override void Send(SendOrPostCallback d, object state)
        {
            var http = HttpContext.Current;
            var scope = Enter(_http);
            HttpContext.Current = _http;
            try { d(state); }
            finally { Leave(scope); HttpContext.Current = http; }
        }
    }

    /// <summary>Per-request state, kept in HttpContext.Items: the one OwinContext and environment of the request.</summary>
    internal sealed class OwinRequestState
    {
        internal const string StateKey = "Microsoft.Owin.Host.SystemWeb.OwinRequestState";
        private const string EnvironmentKey = "owin.Environment";
        private readonly List<KeyValuePair<Action<object>, object>> _sendingHeaders = new List<KeyValuePair<Action<object>, object>>();
        private int _headersSent;

        private OwinRequestState(HttpContextBase http)
        {
            Http = http;
            Environment = new SystemWebEnvironment(http, this);
            Context = new OwinContext(Environment);
        }

        public HttpContextBase Http { get; }
        public SystemWebEnvironment Environment { get; }
        public OwinContext Context { get; }
        public Dictionary<string, string[]> ResponseHeaders { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        public TaskCompletionSource<object> StageReached { get; } = new TaskCompletionSource<object>();
        public TaskCompletionSource<object> RequestEnding { get; } = new TaskCompletionSource<object>();
        public Task ChainTask { get; set; }

        public static OwinRequestState Find(HttpContextBase http) => http.Items[StateKey] as OwinRequestState;

        public static OwinRequestState For(HttpContextBase http)
        {
            if (http == null) throw new ArgumentNullException(nameof(http));
            var state = Find(http);
            if (state == null)
            {
                lock (http.Items.SyncRoot ?? http.Items)
                {
                    state = Find(http);
                    if (state == null)
                    {
                        state = new OwinRequestState(http);
                        http.Items[StateKey] = state;
                        http.Items[EnvironmentKey] = state.Environment;
                    }
                }
            }
            return state;
        }

        public void RegisterSendingHeaders(Action<object> callback, object state)
        {
            if (Volatile.Read(ref _headersSent) != 0) throw new InvalidOperationException("The response headers have already been sent.");
            lock (_sendingHeaders) _sendingHeaders.Add(new KeyValuePair<Action<object>, object>(callback, state));
        }

        /// <summary>Runs the sending-headers callbacks (newest first), then writes the OWIN response headers into the HttpResponse; once per request.</summary>
        public void SendHeaders()
        {
            if (Interlocked.Exchange(ref _headersSent, 1) != 0) return;
            KeyValuePair<Action<object>, object>[] callbacks;
            lock (_sendingHeaders) callbacks = _sendingHeaders.AsEnumerable().Reverse().ToArray();
            foreach (var callback in callbacks)
            {
                try { callback.Key(callback.Value); }
                catch (Exception ex) { Trace.TraceError("OWIN OnSendingHeaders callback failed: {0}", ex); }
            }
            var response = Http.Response;
            foreach (var header in ResponseHeaders)
            {
                var values = header.Value ?? new string[0];
                try
                {
                    if (header.Key.Equals("Location", StringComparison.OrdinalIgnoreCase)) response.RedirectLocation = values.LastOrDefault();
                    else if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = values.LastOrDefault();
                    else if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                    else foreach (var value in values) response.AppendHeader(header.Key, value);
                }
                catch (HttpException ex) { Trace.TraceWarning("OWIN response header {0} not written: {1}", header.Key, ex.Message); }
            }
        }
    }

    /// <summary>
    /// The OWIN environment of a System.Web request. Request data, status code, user and bodies are
    /// read from and written to the HttpContext; response headers collect in a dictionary that is
    /// written out before the headers are sent; other keys are plain entries.
    /// </summary>
    internal sealed class SystemWebEnvironment : IDictionary<string, object>
    {
        private static readonly Dictionary<string, (Func<SystemWebEnvironment, object> Get, Action<SystemWebEnvironment, object> Set)> Bound =
            new Dictionary<string, (Func<SystemWebEnvironment, object>, Action<SystemWebEnvironment, object>)>(StringComparer.Ordinal)
            {
                ["owin.RequestMethod"] = (e => e._http.Request.HttpMethod, null),
                ["owin.RequestScheme"] = (e => e._http.Request.IsSecureConnection ? "https" : "http", null),
                ["owin.RequestPathBase"] = (e => PathBase(e._http.Request), null),
                ["owin.RequestPath"] = (e => RequestPath(e._http.Request), null),
                ["owin.RequestQueryString"] = (e => (e._http.Request.Url?.Query ?? string.Empty).TrimStart('?'), null),
                ["owin.RequestProtocol"] = (e => e._http.Request.ServerVariables["SERVER_PROTOCOL"] ?? "HTTP/1.1", null),
                ["owin.RequestHeaders"] = (e => e._requestHeaders ?? (e._requestHeaders = RequestHeaders(e._http.Request)), null),
                ["owin.RequestBody"] = (e => e._http.Request.InputStream, null),
                ["owin.ResponseHeaders"] = (e => e._state.ResponseHeaders, null),
                ["owin.ResponseBody"] = (e => e._http.Response.OutputStream, null),
                ["owin.ResponseStatusCode"] = (e => e._http.Response.StatusCode, (e, v) => e._http.Response.StatusCode = Convert.ToInt32(v)),
                ["owin.ResponseReasonPhrase"] = (e => e._http.Response.StatusDescription, (e, v) => e._http.Response.StatusDescription = (string)v),
                ["owin.CallCancelled"] = (e => CancellationToken.None, null),
                ["owin.Version"] = (e => "1.0", null),
                ["server.User"] = (e => e._http.User, (e, v) => { e._http.User = (IPrincipal)v; Thread.CurrentPrincipal = (IPrincipal)v; }),
                ["server.RemoteIpAddress"] = (e => e._http.Request.UserHostAddress, null),
                ["server.IsLocal"] = (e => e._http.Request.IsLocal, null),
                ["server.OnSendingHeaders"] = (e => new Action<Action<object>, object>(e._state.RegisterSendingHeaders), null),
                ["host.AppName"] = (e => System.Web.Hosting.HostingEnvironment.SiteName, null),
                ["System.Web.HttpContextBase"] = (e => e._http, null),
                [OwinRequestState.StateKey] = (e => e._state, null),
            };

        private readonly HttpContextBase _http;
        private readonly OwinRequestState _state;
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>(StringComparer.Ordinal);
        private Dictionary<string, string[]> _requestHeaders;

        public SystemWebEnvironment(HttpContextBase http, OwinRequestState state)
        {
            _http = http;
            _state = state;
        }

        private static string PathBase(HttpRequestBase request)
        {
            var appPath = request.ApplicationPath ?? "/";
            return appPath == "/" ? string.Empty : appPath.TrimEnd('/');
        }

        private static string RequestPath(HttpRequestBase request)
        {
            var path = request.Path ?? "/";
            var appPath = PathBase(request);
            if (appPath.Length > 0 && path.StartsWith(appPath, StringComparison.OrdinalIgnoreCase)) path = path.Substring(appPath.Length);
            return path.Length == 0 ? "/" : path;
        }

        private static Dictionary<string, string[]> RequestHeaders(HttpRequestBase request)
        {
            var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers.AllKeys.Where(k => k != null)) headers[name] = request.Headers.GetValues(name);
            // Mono's FastCGI host passes the Host header without its port; the request URL has it.
            var host = headers.TryGetValue("Host", out var h) ? h.FirstOrDefault() : null;
            if (request.Url != null && (string.IsNullOrEmpty(host) || (!host.Contains(":") && !request.Url.IsDefaultPort && string.Equals(host, request.Url.Host, StringComparison.OrdinalIgnoreCase))))
                headers["Host"] = new[] { request.Url.Authority };
            return headers;
        }

        public object this[string key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key);
            set
            {
                if (Bound.TryGetValue(key, out var bound) && bound.Set != null) bound.Set(this, value);
                else _items[key] = value;
            }
        }

        public bool TryGetValue(string key, out object value)
        {
            if (_items.TryGetValue(key, out value)) return true;
            if (Bound.TryGetValue(key, out var bound))
            {
                value = bound.Get(this);
                return true;
            }
            return false;
        }

        public bool ContainsKey(string key) => _items.ContainsKey(key) || Bound.ContainsKey(key);
        public void Add(string key, object value) { if (ContainsKey(key)) throw new ArgumentException("Duplicate key: " + key); this[key] = value; }
        public bool Remove(string key) => _items.Remove(key);
        public ICollection<string> Keys => Bound.Keys.Concat(_items.Keys.Where(k => !Bound.ContainsKey(k))).ToList();
        public ICollection<object> Values => Keys.Select(k => this[k]).ToList();
        public int Count => Keys.Count;
        public bool IsReadOnly => false;
        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        public void Clear() => _items.Clear();
        public bool Contains(KeyValuePair<string, object> item) => TryGetValue(item.Key, out var v) && Equals(v, item.Value);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => Keys.Select(k => new KeyValuePair<string, object>(k, this[k])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        /// <summary>The request's OwinContext; the same object for the whole request.</summary>
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            // When the request has no OWIN state yet, this stub creates it on demand, so the call
            // succeeds for any live context. The real extension throws InvalidOperationException
            // when no owin.Environment item is present.
            return OwinRequestState.For(context ?? throw new ArgumentNullException(nameof(context))).Context;
        }

        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            return new HttpContextWrapper(context ?? throw new ArgumentNullException(nameof(context))).GetOwinContext();
        }

        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            HttpContextBase context = null;
            try { context = request.RequestContext?.HttpContext; } catch (NotImplementedException) { }
            return (context ?? new HttpContextWrapper(HttpContext.Current ?? throw new InvalidOperationException("No HttpContext for this request."))).GetOwinContext();
        }

        public static IOwinContext GetOwinContext(this HttpRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var current = HttpContext.Current;
            if (current == null || !ReferenceEquals(current.Request, request))
            {
                try { return request.RequestContext.HttpContext.GetOwinContext(); } catch (Exception ex) when (!(ex is ArgumentNullException)) { }
            }
            return (current ?? throw new InvalidOperationException("No HttpContext for this request.")).GetOwinContext();
        }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        /// <summary>The OwinContext of a Web API request hosted on System.Web (request.Properties["MS_HttpContext"]).</summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The real Web API extension reads only MS_OwinContext and MS_OwinEnvironment and
            // returns null otherwise. This stub also falls back to MS_HttpContext and then to
            // HttpContext.Current.
            if (request.Properties.TryGetValue("MS_OwinContext", out var owin) && owin is IOwinContext context) return context;
            if (request.Properties.TryGetValue("MS_OwinEnvironment", out var env) && env is IDictionary<string, object> environment) return new OwinContext(environment);
            if (request.Properties.TryGetValue("MS_HttpContext", out var http) && http is HttpContextBase httpContext) return httpContext.GetOwinContext();
            return HttpContext.Current?.GetOwinContext();
        }
    }
}
