/*
 * Declares an MVC controller whose only member is a private method that takes a WorkspaceMigration
 * and has an empty body.
 */
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using SharedWorkspace.Migration;
using SharedWorkspace.Models;
using SharedWorkspace.Resources.Language;

namespace SharedWorkspace.Controllers
{
    public class MigrateController : Controller
    {
        private void migration_DoneEvent(WorkspaceMigration miration)
        {
        }
    }
}
