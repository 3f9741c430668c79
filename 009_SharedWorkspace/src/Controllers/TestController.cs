/*
 * Provides diagnostic endpoints. Two endpoints return a fixed JSON "ok", one anonymously and one
 * behind [Authorize]. The others run only when istest finds a test or local marker in the public
 * URL: they time repeated lock acquisition, show an SSO login record, or start concurrent setting
 * writes for one fixed user.
 */
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using Microsoft.WindowsAzure;
using Newtonsoft.Json;
using OnlineBase;
using StorageBase.Db;
using StorageBase.Db.Action;
using ALTALIXBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using StorageBase.JSON;

namespace SharedWorkspace.Controllers
{
    public class TestController : Controller
    {
        public ActionResult DoTest()
        {
            // With DenyGet, MVC refuses to serialize this result on a GET request, so only other
            // verbs receive the "ok" body.
            return Json("ok", "application/json", JsonRequestBehavior.DenyGet);
        }

        [Authorize]
        public ActionResult DoTestAuth()
        {
            return Json("ok", "application/json", JsonRequestBehavior.DenyGet);
        }

        //http://localhost/sharedworkspace/test/LockSpeedTest?count=1000
        public ActionResult LockSpeedTest(int count=1)
        {
            if (!istest()) return Content("Not test");
            // Sets the static work server connection string to the best work unit in this data
            // center, which affects later work server calls in the process.
            WorkServer.Db.WorkServerContext.ConnectionString = WorkServer.Db.Cache.WorkUnitCache.GetBestWorkUnit(ALTALIXSettings.GetDataCenter()).WorkDBConnection;

            CodeTimer codeTimer = new CodeTimer();
            Guid document_Id = new Guid("AFAD0150-1A6E-4552-8142-35237D1D9F5F");
            Guid user_Id = new Guid("B97A6C49-DD2D-480B-995A-934C5265D6DB");

            // Each iteration takes and releases the lock on one fixed document and user pair, and
            // records a timer ping while the lock is held.
            for (int i=0;i<count;i++)
                using (new WorkServer.Db.WorkDbObjectLock(document_Id, user_Id)) codeTimer.Ping();

            Dictionary<string,object> result = new Dictionary<string, object>();
            result.Add("total time ms", codeTimer.GetDuration());
            List<Int64> times = codeTimer.TimeList;
            // Sorting ascending and then reversing puts the largest durations first, so Take(5)
            // returns the five slowest.
            result.Add("5 slowest times ms", times.OrderBy(t=>t).Reverse().Take(5));
            result.Add("times ms", times);
            return Json(result, "application/json", JsonRequestBehavior.AllowGet);
        }

        public string ShowSSOInfo(string purpose, string schoolId)
        {
            if (istest())
            {
                // Looks up the login by purpose and school id. When nothing is found, a fixed
                // not-found string is returned.
                SSO_Login login = SSO_LoginAction.GetSSOLogin(purpose, schoolId);
                if (login != null)
                    return
                        "Login: Purpose: " + login.Purpose + ", SchoolId: " + login.SchoolId +
                        ", SchoolName: " + login.SchoolName + ", CreateDate: " + login.CreateDate +
                        ", ExpireDate: " + login.ExpireDate;
                return "No login gound";
            }
            return "Not Test";
        }

        public bool istest()
        {
            // The public URL is lower-cased before the Contains checks, so both marker matches
            // ignore case.
            bool test1 = ALTALIXSettings.GetPublicUrl().ToLower().Contains("http://swwtest.example");
            bool test2 = ALTALIXSettings.GetPublicUrl().ToLower().Contains("localhost");
            return (test1 || test2);
        }

        public string TestUserSettingsDeadlock(int settingId = 8)
        {
            if (!istest()) return "Not test";
            // Starts 100 threads that each call SetSetting at the same time. The response is
            // returned immediately, without waiting for them.
            for(int i=0; i<100; i++)
                new System.Threading.Thread(SetSetting).Start();
            return "Ok" + DateTime.Now.ToString();
        }

        public void SetSetting()
        {
            // Every thread writes the same runtime setting for the same fixed user id, so all the
            // writes contend on one record.
            UserAction userAction = new UserAction(Guid.Parse("22222222-2222-2222-2222-222222222222"));
            userAction.SetSetting(SettingsType.RuntimeSetting, "mindmap");
        }
    }
}
