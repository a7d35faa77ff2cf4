using System.Web;

namespace braneTra.Reports.Helper
{
    public static class HttpContextBaseExtensions
    {
        /// <summary>HttpContext.Current read through a controller's HttpContext property (as SrReportViewerController
        /// does, also in its constructor, where that property is still null).</summary>
        extension(HttpContextBase context)
        {
            public HttpContext Current => HttpContext.Current;
        }
    }
}
