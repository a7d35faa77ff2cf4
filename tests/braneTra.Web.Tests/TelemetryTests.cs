/*
 * Runs the Application Insights dependency filter and the error attribute inside a second
 * application domain rooted at the site's src folder, because both need System.Web. Each fact
 * builds a fresh domain through InWebDomain and calls one Probe method on a proxy into it. It then
 * compares the string array that comes back. Probe feeds telemetry into a Sink that records every
 * item, so each case is judged by what reached the sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;

namespace braneTra.Web.Tests
{
    /// <summary>
    /// The telemetry filter and the error attribute. They need a web request, so they run in an
    /// application domain set up as the site's: under Mono, System.Web in the test domain itself would
    /// replace its configuration for every later test.
    /// </summary>
    public class TelemetryTests
    {
        /// <summary>
        /// The .appPath, .appVPath and .hostingVirtualPath entries give System.Web in the new
        /// domain its physical root (the site's src folder) and its virtual root "/". Probe derives
        /// from MarshalByRefObject, so CreateInstanceAndUnwrap returns a proxy and its methods run
        /// inside that domain.
        /// </summary>
        static Probe InWebDomain()
        {
            var domain = AppDomain.CreateDomain("web", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            domain.SetData(".appPath", Path.Combine(Site.Root, "src") + "/");
            domain.SetData(".appVPath", "/");
            domain.SetData(".hostingVirtualPath", "/");
            return (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
        }

        [Fact]
        public void DependencyFilterSendsOnlyCompanyTelemetryTaggedWithCompanyAndEntity()
        {
            Assert.Equal(new[] { "dropped", "dropped", "dropped", "demo/42" }, InWebDomain().Filter());
        }

        [Fact]
        public void ErrorAttributeReportsOnlyWhenCustomErrorsAreOn()
        {
            Assert.Equal(new[] { "off: handled=False sent=0", "on: handled=True sent=1 boom" }, InWebDomain().ErrorAttribute());
        }

        public class Probe : MarshalByRefObject
        {
            /// <summary>
            /// Acts both as the next processor in the chain and as the active channel, and records
            /// every item either way. A new sink per case keeps the cases apart.
            /// </summary>
            class Sink : ITelemetryProcessor, ITelemetryChannel
            {
                public readonly List<ITelemetry> Items = new List<ITelemetry>();
                public void Process(ITelemetry item) => Items.Add(item);
                public void Send(ITelemetry item) => Items.Add(item);
                public bool? DeveloperMode { get; set; }
                public string EndpointAddress { get; set; }
                public void Flush() { }
                public void Dispose() { }
            }

            /// <summary>
            /// Installs a current HttpContext for localhost. The i21_ cookie carries URL-encoded
            /// JSON, and the non-empty authentication type "Bearer" makes the identity
            /// authenticated, with user as its NameIdentifier.
            /// </summary>
            static void Request(string cookie, string user = null)
            {
                var request = new HttpRequest("", "http://localhost/", "");
                if (cookie != null) request.Cookies.Add(new HttpCookie("i21_", HttpUtility.UrlEncode(cookie)));
                HttpContext.Current = new HttpContext(request, new HttpResponse(TextWriter.Null));
                if (user != null) HttpContext.Current.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, user) }, "Bearer"));
            }

            /// <summary>No request, company "Z", no instrumentation key, then a company request with a key.</summary>
            public string[] Filter()
            {
                var results = new List<string>();
                foreach (var setup in new Action[] {
                    () => HttpContext.Current = null,
                    () => Request("{\"Company\":\"Z\",\"AzureApplicationInsightsInstrumentationKey\":\"k\"}"),
                    () => Request("{\"Company\":\"demo\"}"),
                    () => Request("{\"Company\":\"demo\",\"AzureApplicationInsightsInstrumentationKey\":\"k\"}", "42") })
                {
                    var sink = new Sink();
                    setup();
                    // A RequestTelemetry reaching the sink means the filter passed it on. Only
                    // then are CompanyId and EntityId read, and the indexer throws if either tag
                    // is absent.
                    new ApplicationInsightsHelper.SuccessfulDependencyFilter(sink).Process(new RequestTelemetry());
                    var item = sink.Items.OfType<RequestTelemetry>().FirstOrDefault();
                    results.Add(item == null ? "dropped" : item.Properties["CompanyId"] + "/" + item.Properties["EntityId"]);
                }
                return results.ToArray();
            }

            /// <summary>
            /// Only IsCustomErrorEnabled and Response are overridden; any other HttpContextBase
            /// member the attribute used would throw NotImplementedException.
            /// </summary>
            class Context : HttpContextBase
            {
                private readonly bool _customErrors;
                private readonly HttpResponseBase _response = new HttpResponseWrapper(new HttpResponse(TextWriter.Null));
                public Context(bool customErrors) { _customErrors = customErrors; }
                public override bool IsCustomErrorEnabled => _customErrors;
                public override HttpResponseBase Response => _response;
            }

            public string[] ErrorAttribute()
            {
                var results = new List<string>();
                foreach (var on in new[] { false, true })
                {
                    var sink = new Sink();
                    // The attribute reports through TelemetryConfiguration.Active, so the sink
                    // replaces its channel each round, and an instrumentation key is set before
                    // the call.
                    TelemetryConfiguration.Active.TelemetryChannel = sink;
                    TelemetryConfiguration.Active.InstrumentationKey = "test";
                    var route = new RouteData();
                    route.Values["controller"] = "Home";
                    route.Values["action"] = "Index";
                    var context = new ExceptionContext(new ControllerContext(new Context(on), route, new Controllers.BaseController()), new InvalidOperationException("boom"));
                    new AiHandleErrorAttribute().OnException(context);
                    // With custom errors off, nothing is handled or sent. With them on, the
                    // exception is marked handled and one ExceptionTelemetry carries its message.
                    results.Add((on ? "on" : "off") + ": handled=" + context.ExceptionHandled + " sent=" + sink.Items.Count + (sink.Items.FirstOrDefault() is ExceptionTelemetry e ? " " + e.Exception.Message : ""));
                }
                return results.ToArray();
            }
        }
    }
}
