using System;
using System.Data.SqlClient;
using Dapper;
using PelviLin.CronJob;
using ALTALIXBase;

namespace SharedWorkspace.Db
{
    public class Log4NetCleanup : CronJob
    {
        public Log4NetCleanup()
            : base("Log4NetCleanup", new TimeSpan(3, 0, 0))
        {}

        public override void Run()
        {
            DeleteOldLogs();
            DeleteOldElmahLogs();
        }

        public static void DeleteOldLogs()
        {
            try
            {
                using (var connection = new SqlConnection(OnlineBase.Settings.GetConnectionString("ElmahConnectionString").Replace("Timeout=30", "Timeout=300")))
                {
                    connection.Open();
                    while (connection.Execute("DELETE TOP(500) FROM [Log4Net] WHERE [Date]<@date", new { date = DateTime.UtcNow - TimeSpan.FromDays(30) }, commandTimeout: 300) != 0) { }
                    connection.Close();
                }

            }
            catch (Exception ex)
            {
                OnlineBase.Log.Error("DeleteOldLogs failed: " + ex.Message);
                OnlineBase.ElmahEx.Log(ex);
            }
        }

        public static void DeleteOldElmahLogs()
        {
        }

        public override bool CanRun()
        {
            // WS2 1.5 only code !
            return ALTALIXSettings.GetDataCenter() == OnlineBase.EDatacenter.S3 || !OnlineBase.Settings.IsAzureServer();
        }
    }
}
