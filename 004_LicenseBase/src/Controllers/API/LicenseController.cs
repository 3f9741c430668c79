/*
 * Handles two POST endpoints guarded by the AuthLicenseGeneratorOnly attribute. New builds a
 * featured license of the requested type from the posted parameters and returns it. Activate
 * creates the license file, creates its folder, stores the file path on Properties, and then sends
 * an activation email and the license file by email. Both endpoints first check model validation,
 * and on failure they return the model errors through ApiResult instead of a license.
 */
using System.Web.Http;
using LicenseBase.Db.Connection;
using LicenseBase.API.Model;
using LicenseBase.Auth;
using LicenseBase.Db.Repo;
using Dapper;
using LicenseBase.API.Helpers;
using LicenseBase.Constants;
using OnlineLicenseManager.Helpers;
using LicenseBase.Bitmap;

namespace LicenseBase.Controllers.API
{
    // This controller is lowest level controller for license generator purposes, don't add common methods to this controller
    [AuthLicenseGeneratorOnly]
    public class LicenseController : ApiController
    {
        LicenseConnection _lConn = new LicenseConnection();
        [Route("api/licenses/new")]
        [HttpPost]
        public ApiResult New([FromUri]LicenseTypes type, [FromBody]LicenseParameters param)
        {
            if (ModelState.IsValid)
            {
                var license = LMHelper.GenerateNewFeaturedLicense(type, param);
                var returnValue = new { License = license };
                return ApiResult.ReturnResult(returnValue);
            }
            // This only runs after validation has failed, so the response carries this general
            // message alongside the binder's own field errors.
            ModelState.AddModelError("", "Email and Mac address is required.");
            return ApiResult.ReturnResult(null, this);
        }
        [Route("api/licenses/activate")]
        [HttpPost]
        public ApiResult Activate([FromBody] LicenseParameters param)
        {
            if (ModelState.IsValid)
            {
                var license = LicenseHelpers.LicenseFileCreate(param);
                // The folder is created and the path is recorded on Properties before either email
                // call runs.
                param.CreateFolder();
                Properties.LicenseFilePath = param.LicenseFileAndPath;
                var returnValue = new { License = license };
                // Both emails are sent synchronously before the result is built, so an exception
                // from either one replaces the success response.
                SendEmailHelper.SendActivationEmail(param.Email, param.UserName, param.CompToActivate, param.LicFile());
                SendEmailHelper.PrepareSaveAndSendLicenseFile(param.LicFile(), param.Email, param.UserName, param.ComputerName, param.Mac2, param.MacAddress, param.HddSerialNo);
                return ApiResult.ReturnResult(returnValue);
            }
            ModelState.AddModelError("", "Email and Mac address is required.");
            return ApiResult.ReturnResult(null, this);
        }

       
    }
}
