using System.Web.Mvc;
using System.Web.Routing;

namespace braneTra.Web
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // /Fott is also the folder of its page template, so folders are routed too; files (a
            // path with an extension) are still served as they are.
            routes.RouteExistingFiles = true;
            routes.IgnoreRoute("{*file}", new { file = @".*\.\w+" });

            routes.MapRoute(
                name: "Fott",
                url: "Fott",
                defaults: new { controller = "Fott", action = "Index" }
            );

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );

            // The home page, by name only (RedirectToRoute("Home", values) puts the values in its query).
            routes.MapRoute(
                name: "Home",
                url: "",
                defaults: new { controller = "Home", action = "Index" }
            );
        }
    }
}
