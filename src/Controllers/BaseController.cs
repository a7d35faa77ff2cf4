/*
 * Base MVC controller whose helper stores a flash message's type and text in TempData, so they
 * survive one redirect into the next request.
 */
using System;

using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Microsoft.Owin.Security;
using System.Security.Claims;

using braneTra.Common;
using braneTra.Web.Filters;

namespace braneTra.Web.Controllers
{
    public class BaseController : Controller
    {
        public void FlashMessage(FlashMessageType type, string message)
        {
            TempData["FlashMessage.Type"] = type;
            TempData["FlashMessage.Message"] = message;
        }
    }
}
