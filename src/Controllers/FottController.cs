/*
 * Authorized controller that serves its Index view with caching turned off; the repository comes
 * in through the constructor, and the sign-in and user managers are looked up from the OWIN
 * context.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.Owin.Security;
using Microsoft.AspNet.Identity.Owin;


using braneTra.Common;
using braneTra.Web.Models;
using braneTra.Web.Extensions;
using braneTra.Web.Filters;
using IdentityServer3.Core.Configuration;

namespace braneTra.Web.Controllers
{
    [Authorize]
    public class FottController : BaseController
    {
        private IRepository _db;

        /// <summary>
        /// Each read fetches the manager anew from the current request's OWIN context, so no
        /// manager is held across requests.
        /// </summary>
        private Microsoft.Owin.IOwinContext Context => HttpContext.GetOwinContext();
        public ApplicationSignInManager SignInManager => Context.Get<ApplicationSignInManager>();
        public ApplicationUserManager UserManager => Context.GetUserManager<ApplicationUserManager>();

        public FottController(GCE.BusinessLayer.IGCERepository db)
        {
            _db = db;
        }
        
        [NoCache]
        public async Task<ActionResult> Index()
        {
            return View();
        }
    }
}
