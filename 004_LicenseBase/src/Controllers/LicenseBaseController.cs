/*
 * Defines two base classes, one for MVC and one for Web API, that both require an authenticated
 * user and give subclasses the current `LicenseContext` and the signed-in user's id.
 */
using System;
using System.Web.Mvc;
using LicenseBase.Db.Action;
using LicenseBase.Db;
using OnlineBase;

namespace LicenseBase.Controllers
{
    [System.Web.Mvc.Authorize]
    public class LicenseBaseController : Controller
    {
        /// <summary>
        /// Both properties are read again on every access, so they reflect the request in progress
        /// rather than the moment the controller was constructed.
        /// </summary>
        protected LicenseContext LicenseDB { get { return LicenseContext.Current; } }
        protected Guid UserId { get { return UserLogin.CurrentUser.Id; } }

        public LicenseBaseController()
            : base()
        {
        }
    }

    [System.Web.Http.Authorize]
    public class BaseApiController : System.Web.Http.ApiController
    {
        protected LicenseContext LicenseDB { get { return LicenseContext.Current; } }
        protected Guid UserId { get { return UserLogin.CurrentUser.Id; } }

        public BaseApiController()
            : base()
        {
        }
    }
}
