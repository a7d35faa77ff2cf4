/*
 * Before any result runs, fills the ViewBag with the build number, debug cookie, offline and
 * scale-simulator flags, app path, activity-log setting and logo path for the views.
 */
using System;
using System.Configuration;
using System.Web.Mvc;

using braneTra.Common;
using System.Diagnostics;

namespace braneTra.Web.Filters
{
    public class GlobalVarsActionFilter : ActionFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            var viewBag = filterContext.Controller.ViewBag;
            viewBag.BuildNumber = ConfigurationManager.AppSettings["i21BuildNumber"];
            viewBag.Debug = Security.GetCookieValue<bool>("Debug");
            // Convert.ToBoolean returns false for a missing (null) setting, but any text other
            // than true or false throws FormatException.
            viewBag.isOffline = Convert.ToBoolean(ConfigurationManager.AppSettings["OfflineEnabled"]);
            // ApplicationPath is lowercased, for example /App becomes /app.
            viewBag.AppPath = request.ApplicationPath.ToLower();
            viewBag.UserActivityLogEnabled = ConfigurationManager.AppSettings["UserActivityLogEnabled"];
            // This built-in logo path is used unless DefaultLogoPath is set to non-blank text.
            var defaultLogoPath = "./resources/images/graphics/branetra-logo-small.png";
            try
            {
                var srvDefaultLogoPath = ConfigurationManager.AppSettings["DefaultLogoPath"];
                if (!string.IsNullOrWhiteSpace(srvDefaultLogoPath))
                {
                    defaultLogoPath = srvDefaultLogoPath;
                }
            }
            catch (System.Exception)
            {
            }
            viewBag.DefaultLogoPath = defaultLogoPath;
            viewBag.ScaleSimulatorEnabled = Convert.ToBoolean(ConfigurationManager.AppSettings["ScaleSimulatorEnabled"]);
            viewBag.ScaleSimulatorData = ConfigurationManager.AppSettings["ScaleSimulatorData"];
        }
    }
}
