
/*
 * Empty subclass of the license base controller that adds no members of its own.
 */
namespace SharedWorkspace.Controllers
{
    public class BaseController : LicenseBase.Controllers.LicenseBaseController
    {
    }
}
