/*
 * On an anti-forgery token failure, marks the exception handled and redirects the browser to the
 * same raw URL, so the page is requested again; other exceptions pass through untouched.
 */
using System.Web.Mvc;

namespace braneTra.Web.Filters
{
    public class HandleAntiForgeryExceptionAttribute : HandleErrorAttribute
    {
        private string _xforwardedFor = "X-Forwarded-For";

        public HandleAntiForgeryExceptionAttribute()
        {
            ExceptionType = typeof(HttpAntiForgeryException);
        }

        public override void OnException(ExceptionContext filterContext)
        {
            if (ExceptionType.IsAssignableFrom(filterContext.Exception.GetType()))
            {
                filterContext.ExceptionHandled = true;
                filterContext.Result = new RedirectResult(filterContext.HttpContext.Request.RawUrl);
            }
        }
    }
}
