/*
 * Gives the stat-reporting code its table and field names and a five-minute tick, records total
 * CPU load into ServerStat before each send, and runs a supplied SQL statement on the Elmah
 * database.
 */
using Dapper;
using DapperExtensions;
using DapperExtensions.Mapper;
using DapperExtensions.Predicate;
using OnlineBase;
using OnlineBase.Model;
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace SharedWorkspace
{
    public class ServerStatHandler : iServerStatHandler
    {
        public ServerStatHandler()
        {
            // see http://www.dotnetperls.com/performancecounter
            try {
                // If creating the counter throws, total_cpu stays null and OnBeforeSend records no
                // CPU value.
                total_cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            }catch { }
        }

        public string DateField
        {
            get
            {
                return "Time";
            }
        }

        public string DurationField
        {
            get
            {
                return "Duration";
            }
        }

        public string TableName
        {
            get
            {
                return "ServerStat";
            }
        }

        public TimeSpan TickTime
        {
            get
            {
                // Hours, minutes, seconds: five minutes.
                return new TimeSpan(0,5,0);
            }
        }

        private PerformanceCounter total_cpu;

        public void OnBeforeSend() 
        {
            if (total_cpu != null)
            {
                // The reading is floored and then parsed as an int, so 37.8 is stored as 37.
                ServerStat.Instance.AddValue("CPU", int.Parse("" + Math.Floor(total_cpu.NextValue())));
            }
        }

        public void SqlReady(string sql)
        {
            // Each call opens its own connection, which the using block closes.
            using (SqlConnection conn = new SqlConnection(Settings.GetConnectionString("ElmahConnectionString")))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
