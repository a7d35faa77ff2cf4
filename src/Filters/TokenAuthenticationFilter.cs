/*
 * Web API authentication filter for Bearer requests. It ignores requests with no Authorization
 * header or with another scheme, and fails an empty Bearer token as missing_credentials. Otherwise
 * it compares the SecurityStamp claim of the current identity with the user's stored stamp and
 * fails a mismatch as invalid_credentials. It never sets a principal; a failure only sets
 * ErrorResult, which AuthenticationFailureResult turns into a 400 response carrying the error
 * code.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System.Net.Http.Headers;

using braneTra.Common;
using braneTra.Web.Models;

namespace braneTra.Web.Filters
{
    /// <summary>
    /// Performs token authentication on the request.
    /// </summary>
    public class TokenAuthenticationFilter : IAuthenticationFilter
    {
        /// <summary>
        /// Returning true lets this filter be registered more than once in the pipeline.
        /// </summary>
        public bool AllowMultiple { get { return true; } }
        
        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            
            HttpRequestMessage request = context.Request;
            
            if (request == null)
            {
                throw new InvalidOperationException("Request must not be null");
            }
            
            // Validate the Authorization scheme
            AuthenticationHeaderValue authorization = request.Headers.Authorization;
            
            // Requests without credentials, or with another scheme, pass on untouched so other
            // filters or anonymous access can handle them.
            if (authorization == null)
            {
                return;
            }
            
            // The scheme comparison is ordinal and case-sensitive, so a lowercase "bearer" is also
            // skipped.
            if (authorization.Scheme != "Bearer")
            {
                return;
            }
            
            if (String.IsNullOrEmpty(authorization.Parameter))
            {
                context.ErrorResult = new AuthenticationFailureResult("missing_credentials", request);
                
                return;
            }
            
            cancellationToken.ThrowIfCancellationRequested();

            // Check if the security stamp still matches
            var securityStamp = Security.GetIdentityClaim("SecurityStamp");
            var manager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

            // The check runs only when both a user manager and a stamp claim exist; if the user is
            // not found, the request also passes.
            if (manager != null && securityStamp != null)
            {
                ApplicationUser user = await manager.FindByIdAsync(Security.GetEntityId());

                // Any difference between the stored stamp and the claim rejects the request.
                if (user != null && user.SecurityStamp != securityStamp)
                {
                    context.ErrorResult = new AuthenticationFailureResult("invalid_credentials", request);
                    return;
                }
            }
        }

        public async Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
        }
    }
    
    /// <summary>
    /// Implements http result for non authroized requests.
    /// </summary>
    public class AuthenticationFailureResult : IHttpActionResult
    {
        public AuthenticationFailureResult(string errorMessage, HttpRequestMessage request)
        {
            ErrorMessage = errorMessage;
            Request = request;
        }
        
        public string ErrorMessage { get; private set; }
        
        public HttpRequestMessage Request { get; private set; }
        
        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(Execute());
        }
        
        /// <summary>
        /// The status is 400 Bad Request rather than 401, and the body is an anonymous object with
        /// a single error property.
        /// </summary>
        private HttpResponseMessage Execute()
        {
            return Request.CreateResponse(HttpStatusCode.BadRequest, new { error = ErrorMessage });
        }
    }
}
