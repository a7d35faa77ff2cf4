/*
 * An action filter that reads the current user's authentication state before an action, then hands
 * over to base behavior.
 */
using System.Web;
using System.Web.Mvc;
using braneTra.Common;
using System.Web.UI.WebControls;

namespace braneTra.Web
{
    public class Guest : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var isAuth = filterContext.HttpContext.User.Identity.IsAuthenticated;

            base.OnActionExecuting(filterContext);
        }
    }
}
