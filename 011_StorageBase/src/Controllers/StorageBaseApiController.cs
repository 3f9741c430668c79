/*
 * Base class for the storage API controllers. It gives subclasses the current request's
 * StorageContext, plus a helper that replies with any status code and a JSON body containing only
 * a Message field.
 */
using LicenseBase.Controllers;
using StorageBase.Db;
using System.Web.Http;
using System.Net;
using System.Net.Http;

namespace StorageBase.Controllers
{
    public class StorageBaseApiController : BaseApiController
    {
        protected StorageContext db => StorageContext.Current;

        protected IHttpActionResult MyResponseCode(HttpStatusCode statusCode, string message)
        {
            HttpResponseMessage resp = new HttpResponseMessage(statusCode);
            // The message is inserted between literal quotes by string concatenation.
            resp.Content = new StringContent("{\"Message\":\"" + message + "\"}");
            return ResponseMessage(resp);
        }
    }
}
