/*
 * Exposes a Cleverbridge-facing POST action that changes a license's subscription count and
 * reports any failure as a generic 400, plus a Basic-credential check that compares the caller's
 * username and password with the configured incoming ones and otherwise throws a 401.
 */
using System;
using System.Net;
using System.Web;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using System.Web.Http.Description;
using OnlineBase;
using LicenseBase.JSON.Cleverbridge;

namespace LicenseBase.Controllers
{
    public class CleverbridgeApiController : BaseApiController
    {
        [System.Web.Http.HttpPost]
        public IHttpActionResult ChangeSubscriptionCountFirst(Guid licenseid, int count)
        {
            try
            {
                // Any exception from loading the license or changing its count, whatever its type,
                // becomes the same localized BadRequest, so the caller never sees the underlying
                // error.
                var license = new LicenseAction(licenseid);
                var json = license.ChangeCountFirstCall(count);

                return Ok(json);
            }
            catch (Exception)
            {
                return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
            }
        }

        protected void Authorize()
        {
            var credentials = Request.Headers.Authorization;
            if (credentials != null && credentials.Scheme.ToLower() == "basic")
            {
                // Decodes the Base64 "user:password" pair; a parameter that is not valid Base64
                // throws FormatException instead of reaching the 401.
                byte[] encodedDataAsBytes
                    = Convert.FromBase64String(credentials.Parameter);
                string[] credentialArray =
                    Encoding.ASCII.GetString(encodedDataAsBytes).Split(':');
                // A password containing a colon splits into more than two parts and is rejected,
                // e.g. "u:p:x" gives three.
                if (credentialArray.Length == 2)
                {
                    string username = credentialArray[0].Trim();
                    string password = credentialArray[1].Trim();
                    var max = Settings.GetSetting("CleverbridgeIncomingUsername");
                    var maxpass = Settings.GetSetting("CleverbridgeIncomingPassword");

                    if (
                        max== username &&
                        maxpass == password)
                    {
                        return;
                    }
                }
            }

            throw new HttpException(401, "Not authorized");
        }
    }
}
