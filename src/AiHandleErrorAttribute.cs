using Microsoft.ApplicationInsights;
using System;
using System.Web;
using System.Web.Mvc;

namespace braneTra.Web
{
    /// <summary>
    /// Applies to controllers or actions and may be stacked, so the same exception can be reported
    /// once per instance applied.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class AiHandleErrorAttribute : HandleErrorAttribute
    {
        // Override the `HandleErrorAttribute` `OnException` method to provide custom error logging.
        public override void OnException(ExceptionContext filterContext)
        {
            if (filterContext != null
                && filterContext.HttpContext != null
                && filterContext.Exception != null)
            {
                //If customError is Off, then AI HTTPModule will report the exception
                if (filterContext.HttpContext.IsCustomErrorEnabled)
                {
                    var ai = new TelemetryClient();
                    ai.TrackException(filterContext.Exception);
                }
            }
            // Runs even when the exception is not tracked, so the base error view handling still
            // happens.
            base.OnException(filterContext);
        }
    }
}
