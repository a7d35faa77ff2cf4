/*
 * Sets the application up once at startup and then guards each request. Start registers logging
 * backends and monitoring and exception filters, Web API and MVC routes, custom configuration,
 * bundles and the anti-forgery claim type. It then empties the connected-user table in each
 * application database, starts the background job processor and installs the telemetry filter
 * chain. Application_End stops the job processor that start launched. When the SSLEnabled setting
 * is true, each non-secure request is redirected to the https form of its URL.
 */
using Gibraltar.Agent;
using PostSharp.Patterns.Diagnostics;
using System;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using Autofac;
using Autofac.Integration.Mvc;
using Autofac.Integration.WebApi;
using System.Configuration;
using braneTra.Common.HangFire;
using System.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Newtonsoft.Json;
using braneTra.Common;
using System.Web;
using System.Web.Security;

namespace braneTra.Web
{
    public class Global : System.Web.HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            // Set error detail policy
            GlobalConfiguration.Configuration.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Default;

            // Start a Loupe session.
            Log.StartSession();

            // Start monitoring your PostSharp.Patterns.Diagnostics logs with Loupe.
            // https://doc.postsharp.net/diagnostics/backends/loupe
            LoggingServices.DefaultBackend = new PostSharp.Patterns.Diagnostics.Backends.Loupe.LoupeLoggingBackend();

            // Start monitoring your Web API calls with Loupe.
            // https://docs.microsoft.com/en-us/aspnet/web-api/overview/testing-and-debugging/using-the-tracewriter-class
            GlobalConfiguration.Configuration.Filters.Add(new Gibraltar.Agent.Web.Mvc.Filters.WebApiRequestMonitorAttribute());

            // Start monitoring your ASP.NET MVC calls with Loupe.
            // https://doc.postsharp.net/diagnostics/backends/loupe
            // http://gibraltarsoftware.com/Support/Loupe/Help/Gibraltar_Agent/Adapters/Web_MVC_Adapter.html
            GlobalFilters.Filters.Add(new Gibraltar.Agent.Web.Mvc.Filters.MvcRequestMonitorAttribute());
            GlobalFilters.Filters.Add(new Filters.HandleAntiForgeryExceptionAttribute());

            // http://gibraltarsoftware.com/Support/Loupe/Help/Loupe_.NET/Configuring/Programmatic_Configuration/Methods_to_Log_Exceptions
            GlobalFilters.Filters.Add(new Gibraltar.Agent.Web.Mvc.Filters.UnhandledExceptionAttribute());

            // Monitor your SQL with Loupe
            // http://gibraltarsoftware.com/Support/Loupe/Help/Gibraltar_Agent/Adapters/Entity_Framework_Adapter.html
            Gibraltar.Agent.EntityFramework.LoupeCommandInterceptor.Register();

            // GlobalConfiguration.Configure runs the callback and then finalizes the Web API
            // configuration, so routes registered here take effect before any request.
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            GlobalConfiguration.Configure(CustomConfig.Register);

            // The second argument is an explicit filter order of 0, so this filter's order comes
            // from this call and not from the attribute itself.
            GlobalFilters.Filters.Add(new Filters.GlobalVarsActionFilter(), 0);

            BundleConfig.RegisterBundles(BundleTable.Bundles);

            // Anti-forgery tokens are bound to the user through the Name claim, so authenticated
            // identities need that claim.
            System.Web.Helpers.AntiForgeryConfig.UniqueClaimTypeIdentifier = System.Security.Claims.ClaimTypes.Name;

            // The configured collection can include entries that are not application databases;
            // these names are skipped, matched in lower case.
            string[] exceptConstNames = { "globalconfigdb", "localsqlserver", "localmysqlserver","systemmanagercontext" };
            foreach (ConnectionStringSettings constStr in System.Configuration.ConfigurationManager.ConnectionStrings)
            {
                // Every remaining database has its connected-user rows cleared, since no user can
                // be connected right after a restart; a failing database is only logged, so
                // startup continues.
                if (!exceptConstNames.Contains(constStr.Name.ToLower()))
                    ExecuteNonQuery(constStr.Name, "TRUNCATE TABLE [tblSMConnectedUser]");
            }

            //Start Hangfire Background Job Processor
            HangfireBootstrapper.Instance.Start();

            // This runs last, after the other start-up steps, and rebuilds the active telemetry
            // processor chain with the dependency filter in it.
            ApplicationInsightsHelper.AddTelemetryProcessor();
        }

        private static void ConfigureAntiForgeryTokens(HttpRequest request)
        {
            // A null request gives false, so SSL is required for tokens only on a secure
            // connection.
            System.Web.Helpers.AntiForgeryConfig.RequireSsl = request != null && request.IsSecureConnection;
        }

        void Application_End(object sender, EventArgs e)
        {
            //Stop Hangfire Job Processor
            HangfireBootstrapper.Instance.Stop();
        }

        private void Application_BeginRequest()
        {
            // A missing setting converts to false and disables the redirect; a value that is not a
            // boolean string throws here.
            if (System.Convert.ToBoolean(ConfigurationManager.AppSettings["SSLEnabled"]))
            {
                if (!Context.Request.IsSecureConnection)
                {
                    UriBuilder httpsURL = new UriBuilder(Context.Request.Url);
                    httpsURL.Scheme = "https";
                    if ((httpsURL.Port > 32000) && (httpsURL.Host.Equals("localhost")))
                    {
                        httpsURL.Port = 44300;
                    }
                    else
                    {
                        httpsURL.Port = 443;
                    }
                    // Redirect sends the https address to the browser and ends the current
                    // request.
                    Response.Redirect(httpsURL.ToString());
                }
            }
        }

        public static void ExecuteNonQuery(string name, string queryStr)
        {
            // A name absent from the configuration fails here, outside the try block, so it is not
            // logged below.
            using (var conn = new System.Data.SqlClient.SqlConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString))
            {
                using (var cmd = new System.Data.SqlClient.SqlCommand(queryStr, conn))
                {
                    try
                    {
                        if (conn.State != System.Data.ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Open and execute errors are logged with the connection name and query,
                        // then swallowed, so callers never see them.
                        Log.Error(ex, "Global.asax.cs ExecuteNonQuery", "Connection Opening or ExecuteNonQuery Error",  "Exception Part",  name, queryStr );
                    }
                }
            }
        }
    }
}
