// Stand-in for Gibraltar.Agent (Loupe): Log, the Web API / MVC request monitor and exception filters, and the EF6 command interceptor, all writing to System.Diagnostics.Trace.
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Data.Entity.Infrastructure.Interception;

namespace Gibraltar.Agent
{
    public static class Log
    {
        static int _started;

        /// <summary>
        /// Only writes one Trace line on the first call; Loupe starts a real agent session that
        /// records and sends log data.
        /// </summary>
        public static void StartSession()
        {
            if (System.Threading.Interlocked.Exchange(ref _started, 1) == 0)
                Trace.TraceInformation("Loupe session started: {0} (pid {1})", AppDomain.CurrentDomain.FriendlyName, Process.GetCurrentProcess().Id);
        }

        public static void Error(Exception exception, string category, string caption, string description, params object[] args)
        {
            Trace.TraceError(Line(category, caption, description, args) + (exception == null ? "" : Environment.NewLine + exception));
        }

        static string Line(string category, string caption, string description, object[] args)
        {
            var text = Format(description, args);
            return category + ": " + caption + (text.Length == 0 ? "" : " - " + text);
        }

        /// <summary>Formats like Loupe; data passed without placeholders is listed after the text.</summary>
        internal static string Format(string description, object[] args)
        {
            description = description ?? "";
            if (args == null || args.Length == 0) return description;
            if (description.Contains("{0"))
            {
                try { return string.Format(description, args); } catch (FormatException) { }
            }
            return description + " [" + string.Join(", ", args.Select(a => a ?? "null")) + "]";
        }
    }
}

namespace Gibraltar.Agent.Web.Mvc.Filters
{
    using Mvc = System.Web.Mvc;
    using ApiFilters = System.Web.Http.Filters;

    /// <summary>Traces each Web API action's name, duration and outcome.</summary>
    public class WebApiRequestMonitorAttribute : ApiFilters.ActionFilterAttribute
    {
        const string Key = "Loupe.WebApiRequestMonitor";

        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            actionContext.Request.Properties[Key] = Stopwatch.StartNew();
        }

        public override void OnActionExecuted(ApiFilters.HttpActionExecutedContext ctx)
        {
            var ac = ctx.ActionContext;
            var ms = ac.Request.Properties.TryGetValue(Key, out var sw) ? ((Stopwatch)sw).Elapsed.TotalMilliseconds : 0;
            var name = ac.ActionDescriptor.ControllerDescriptor.ControllerName + "." + ac.ActionDescriptor.ActionName;
            if (ctx.Exception != null)
                Trace.TraceWarning("Web API {0} {1} failed after {2:0.0} ms: {3}", ac.Request.Method, name, ms, ctx.Exception.Message);
            else
                Trace.TraceInformation("Web API {0} {1} took {2:0.0} ms ({3})", ac.Request.Method, name, ms, (int?)ctx.Response?.StatusCode);
        }
    }

    /// <summary>Traces each MVC action's name, duration and outcome.</summary>
    public class MvcRequestMonitorAttribute : Mvc.ActionFilterAttribute
    {
        static readonly ConditionalWeakTable<Mvc.ControllerBase, Stopwatch> Timers = new ConditionalWeakTable<Mvc.ControllerBase, Stopwatch>();

        public override void OnActionExecuting(Mvc.ActionExecutingContext filterContext)
        {
            var c = filterContext.Controller;
            Timers.Remove(c);
            Timers.Add(c, Stopwatch.StartNew());
        }

        public override void OnActionExecuted(Mvc.ActionExecutedContext filterContext)
        {
            var ms = Timers.TryGetValue(filterContext.Controller, out var sw) ? sw.Elapsed.TotalMilliseconds : 0;
            var d = filterContext.ActionDescriptor;
            var name = d.ControllerDescriptor.ControllerName + "." + d.ActionName + (filterContext.IsChildAction ? " (child)" : "");
            var method = filterContext.HttpContext?.Request?.HttpMethod;
            if (filterContext.Exception != null && !filterContext.ExceptionHandled)
                Trace.TraceWarning("MVC {0} {1} failed after {2:0.0} ms: {3}", method, name, ms, filterContext.Exception.Message);
            else
                Trace.TraceInformation("MVC {0} {1} took {2:0.0} ms ({3})", method, name, ms, filterContext.Result?.GetType().Name);
        }
    }

    /// <summary>Logs exceptions that escape MVC actions through Log.Error, leaving them unhandled.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class UnhandledExceptionAttribute : Mvc.FilterAttribute, Mvc.IExceptionFilter
    {
        public void OnException(Mvc.ExceptionContext filterContext)
        {
            if (filterContext?.Exception == null || filterContext.ExceptionHandled) return;
            var rd = filterContext.RouteData?.Values;
            Log.Error(filterContext.Exception, "Web.Mvc.Unhandled Exception",
                string.Format("Unhandled exception in {0}.{1}", rd?["controller"], rd?["action"]),
                "{0} {1}", filterContext.HttpContext?.Request?.HttpMethod, filterContext.HttpContext?.Request?.RawUrl);
        }
    }
}

namespace Gibraltar.Agent.EntityFramework
{
    /// <summary>EF6 interceptor: traces failed commands.</summary>
    public class LoupeCommandInterceptor : IDbCommandInterceptor
    {
        static readonly object Gate = new object();
        static LoupeCommandInterceptor _registered;

        public static LoupeCommandInterceptor Register()
        {
            lock (Gate)
            {
                if (_registered == null)
                {
                    _registered = new LoupeCommandInterceptor();
                    DbInterception.Add(_registered);
                }
                return _registered;
            }
        }

        /// <summary>
        /// The Executing callbacks are empty and successful commands leave no trace, whereas
        /// Loupe's interceptor also times and records commands that succeed.
        /// </summary>
        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> ctx) { }
        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> ctx) => Executed(command, ctx.Exception);
        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> ctx) { }
        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> ctx) => Executed(command, ctx.Exception);
        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> ctx) { }
        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> ctx) => Executed(command, ctx.Exception);

        void Executed(DbCommand command, Exception exception)
        {
            if (exception != null) Log.Error(exception, "Database.Query", "Database command failed", "{0}", Describe(command));
        }

        static string Describe(DbCommand command)
        {
            var ps = command.Parameters.Cast<DbParameter>().Select(p => p.ParameterName + "=" + (p.Value ?? "null"));
            return command.CommandText + (command.Parameters.Count > 0 ? Environment.NewLine + "  " + string.Join(", ", ps) : "");
        }
    }
}
