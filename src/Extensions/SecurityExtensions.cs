/*
 * Registers OWIN middleware that adds browser security headers to every response before calling
 * the next component. The six CSP host lists are read from app settings once, when the middleware
 * is registered. Each request then combines them with fixed hosts into one Content-Security-Policy
 * string.
 */
using Owin;

using Microsoft.Owin;
using System.Configuration;
using System.Threading.Tasks;
using IdentityServer3.Core.Extensions;
namespace braneTra.Web.Extensions
{
    public static class SecurityExtensions
    {
        public static IAppBuilder UseSecurityHeaders(this IAppBuilder app)
        {
            var allowedUrl = ConfigurationManager.AppSettings["CSP:AllowedUrls"];
            var allowedScripts = ConfigurationManager.AppSettings["CSP:AllowedScripts"];
            var allowedStyles = ConfigurationManager.AppSettings["CSP:AllowedStyles"];
            var allowedFonts = ConfigurationManager.AppSettings["CSP:AllowedFonts"];
            var allowedImages = ConfigurationManager.AppSettings["CSP:AllowedImages"];
            var allowedFrames = ConfigurationManager.AppSettings["CSP:AllowedFrames"];
            
            // The headers are added before next runs, so they are in place before any later
            // component starts writing the response.
            app.Use(async (IOwinContext context, System.Func<Task> next) => {
                // Each fixed list is appended after a leading space. An unset setting is null and
                // concatenates as empty, which leaves just the fixed hosts after that space.
                var connectSrc = allowedUrl + " maps.googleapis.com blob:";
                var scriptSrc = allowedScripts + " maps.googleapis.com maps.alk.com cdn.embedly.com";
                var styleSrc = allowedStyles + " fonts.googleapis.com";
                var fontSrc = allowedFonts + " fonts.googleapis.com fonts.gstatic.com";
                var imgSrc = allowedImages + " maps.gstatic.com blob:";
                var frameSrc = allowedFrames + " hc.mercurypay.com hc.mercurycert.net";
                // Directives are joined with a semicolon and space; the last one, connect-src, has
                // no trailing separator.
                var csp = "default-src 'self'; " +
                    "script-src 'self' 'unsafe-eval' 'unsafe-inline' " + scriptSrc + "; " +
                    "frame-src 'self' " + frameSrc + "; " +
                    "style-src 'self' 'unsafe-inline' " + styleSrc + "; " +
                    "font-src 'self' 'unsafe-inline' data: " + fontSrc + "; " +
                    "img-src 'self' data: 'unsafe-inline' " + imgSrc + "; " +
                    "connect-src 'self' " + connectSrc;

                // X-Frame-Options DENY forbids framing these pages anywhere; it is independent of
                // the frame-src list, which governs the frames the pages themselves embed.
                context.Response.Headers.Add("X-Frame-Options", new [] { "DENY" });
                context.Response.Headers.Add("Content-Security-Policy", new [] { csp });
                context.Response.Headers.Add("X-Content-Type-Options",new [] {"nosniff"});
                context.Response.Headers.Add("X-Xss-Protection",new [] {"1; mode=block"});
                context.Response.Headers.Add("Referrer-Policy", new[] { "no-referrer" });
                context.Response.Headers.Add("Permissions-Policy", new[] { "accelerometer=(), camera=(), geolocation=(), gyroscope=(), magnetometer=(), microphone=(), payment=(), usb=()" });
                await next.Invoke();
            });
            return app;
        }
    }
    
}
