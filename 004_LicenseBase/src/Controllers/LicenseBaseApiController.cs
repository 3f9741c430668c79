/*
 * An empty API controller marked AuthorizeAdmin; it defines no actions of its own.
 */
using LicenseBase.Security;
using System.Web;
using System.Net.Http;
using System.Web.Http;

namespace LicenseBase.Controllers
{
    [AuthorizeAdmin]
    public class LicenseBaseApiController : BaseApiController
    {

    }
}
