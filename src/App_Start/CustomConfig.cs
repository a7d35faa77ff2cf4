using System.Web.Http;

namespace braneTra.Web
{
    /// <summary>Maps the module APIs (i21/api/..., crm/api/...) that the site calls on itself.</summary>
    public static class CustomConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute(
                name: "i21Api",
                routeTemplate: "i21/api/{controller}/{action}"
            );

            config.Routes.MapHttpRoute(
                name: "CrmApi",
                routeTemplate: "crm/api/{controller}/{action}"
            );
        }
    }
}
