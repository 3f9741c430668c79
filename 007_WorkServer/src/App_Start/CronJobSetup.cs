/*
 * Registers the EU and US work-document cleanup jobs with the shared cron job manager instance
 * whenever Setup is called.
 */
#region

using PelviLin.CronJob;
using OnlineBase;
using StorageBase.Db;
using StorageBase.Db.Model;
using WorkServer.CronJobs;

#endregion

namespace WorkServer.App_Start
{
	public static class CronJobSetup
	{
		public static void Setup()
		{
			CronJobManagerBase.GetInstance().AddJob(new CleanUpWorkDocumentsEU());
			CronJobManagerBase.GetInstance().AddJob(new CleanUpWorkDocumentsUS());
		}
	}
}
