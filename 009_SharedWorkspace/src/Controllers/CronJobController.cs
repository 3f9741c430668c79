/*
 * Each tick request runs the cron job manager's jobs unless maintenance mode is on, and always
 * answers with an empty result.
 */
using OnlineBase;
using PelviLin.CronJob;
using System.Web.Mvc;

namespace SharedWorkspace.Controllers
{
    public class CronJobController : Controller
    {
        public ActionResult Tick()
        {
            if (!SharedWorspaceApplication.IsMaintenanceMode())
            {
                // Timeout is in seconds, so 1800 allows a 30-minute job run.
                HttpContext.Server.ScriptTimeout = 1800;

                Log.Debug("Cron job tick", null);
                CronJobManagerBase.GetInstance().RunJobs();
            }

            return new EmptyResult();
        }
    }
}
