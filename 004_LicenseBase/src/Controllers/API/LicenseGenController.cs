using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using LicenseBase.API.Helpers;
using LicenseBase.API.Model;
using LicenseBase.Db.Connection;
using LicenseBase.Db.Model;
using LicenseBase.Db.Repo;
using LicenseLib3;
using Dapper;
using LicenseBase.Auth;
using Postal;
using LicenseBase.ViewModels;
using System.Transactions;
using LicenseBase.AppStart;

namespace LicenseBase.Controllers.API
{
    /// <summary>
    /// Main license controller containing common methods
    /// </summary>
    public class LicenseGenController : ApiController
    {
        /// <summary>
        /// Check the status of the license and gets the license properties of current logged in user
        /// </summary>
        /// <remarks>You can check the status of the license and gets the license properties of current logged in user</remarks>
        [Authorize]
        [ResponseType(typeof(LicenseProperties))]
        [Route("api/licenses/feature")]
        [HttpGet]
        public ApiResult GetFeatureWithStatus()
        {
            var error = LicenseHelpers.GetErrors();
            var lic = error.Item1;
            // A null license skips this check and still goes to LicenseProperties; only a license
            // that exists but failed to load returns the error result.
            if (lic !=null && !lic.Loaded)
            {
                // Tuple items are passed in the order 3, 2, 4, not by index.
                return ApiResult.ReturnResult(LicenseHelpers.LicenseExceptionResult2(error.Item3, error.Item2, error.Item4), this.ActionContext.Response);
            }
            
            LicenseProperties prop = new LicenseProperties(lic);
            return ApiResult.ReturnResult(prop, this.ActionContext.Response);
        }

    }
}
