/*
 * Takes a purchase notification over HTTP, parses the raw request body as XML and hands the
 * document to the purchase handler, then replies with fixed text.
 */
using System.IO;
using System.Xml.Linq;
using LicenseBase.Db.Action;
using LicenseBase.Attributes;
using SharedWorkspace.Attributes;
using System.Web.Mvc;

namespace SharedWorkspace.Controllers
{
    public class CleverBridgeController : Controller
    {
        [AllowAnonymous]
        [BasicAuthentication]
        public string Notify()
        {
            // Disposing the reader also closes the request stream, after the document is both
            // loaded and handled.
            using (var reader = new StreamReader(Request.InputStream))
                CleverbridgeActionNew.HandlePurchase(XDocument.Load(reader));
            return "This is fine";
        }
    }
}
