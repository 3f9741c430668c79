/*
 * Answers a health probe with plain OK only after finding work units for the current data center
 * and getting a context for each unit's work database. The unit list sits in a static field shared
 * across requests and is reloaded once when filtering finds nothing.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using OnlineBase;
using DapperExtensions;
using StorageBase.Db;
using StorageBase.Db.Model;
using WorkServer.Db;
using ALTALIXBase;
#endregion

namespace WorkServer.Controllers
{
	public class ProbeController : Controller
	{

		// caching
		private static List<WorkUnit> UnitList;


		/// <summary>
		/// Just a simple OK
		/// </summary>
		/// <returns></returns>
		public ActionResult Index()
		{
            try
            {


                var datacenter = ALTALIXSettings.GetDataCenter();

                // caching
                if (UnitList == null)
                {
                    // The list is loaded once per process, and later requests reuse it until an
                    // empty filter forces a reload.
                    UnitList = StorageContext.Current.Connection.GetList<WorkUnit>().ToList();
                }

                var allUnits = UnitList.Where(x => x.DataCenter == datacenter).ToList();

                // i fwe cant filter then try again without caching
                if (allUnits == null || allUnits.Count == 0)
                {
                    // A stale cached list may lack units added since it was loaded, so it is
                    // reloaded before the probe reports failure.
                    UnitList = StorageContext.Current.Connection.GetList<WorkUnit>().ToList();
                    allUnits = UnitList.Where(x => x.DataCenter == datacenter).ToList();
                }


                if (allUnits == null || allUnits.Count == 0)
                {
                    throw new Exception("Work Unit(s) not available for " + datacenter.ToString());
                }

                // check if databases are available, otherwise throw exception
                foreach (var unit in allUnits)
                {
                    // ConnectionString is set on the type itself, so each unit's check replaces
                    // the previous value before Current is read.
                    WorkServerContext.ConnectionString = unit.WorkDBConnection;
                    if (WorkServerContext.Current == null)
                    {
                        throw new Exception("Work Database not available for unit " + unit.Id);
                    }
                }

            }
            catch (Exception ex)
            {
                ElmahEx.Log(ex);
                // Every failure, including the two thrown above, ends as a 503 that carries the
                // original message.
                throw new HttpExceptionEx(503, "Databases not available in Probe/Index: " + ex.Message);
            }

            return Content("OK");
		}


	}

}
