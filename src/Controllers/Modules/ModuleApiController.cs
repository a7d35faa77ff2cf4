/*
 * Base class for module API controllers. It holds the injected repository in _db and disposes it
 * together with the controller.
 */
using System.Web.Http;
using braneTra.GCE.BusinessLayer;

namespace braneTra.Web.Controllers.Modules
{
    /// <summary>A module API over the current company's repository.</summary>
    public abstract class ModuleApiController : ApiController
    {
        protected readonly IGCERepository _db;

        protected ModuleApiController(IGCERepository db)
        {
            _db = db;
        }

        protected override void Dispose(bool disposing)
        {
            // Only a managed dispose releases the repository. The base call then disposes the
            // controller's own resources.
            if (disposing) _db.Dispose();
            base.Dispose(disposing);
        }
    }
}
