/*
 * Static logger that buffers entries in memory and writes them in batches to a SQL table through
 * DapperExtensions. Calls below LogLevel are dropped. Other entries are stamped with time and
 * server, and inside a request with a per-request id, URL and client IP. The first buffered entry
 * starts a one-shot one-minute timer whose handler inserts the whole buffer and then empties it.
 * Flush runs that handler at once. ConnectionString must be set before a commit, and insert
 * failures go to Elmah.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Threading;
using System.Timers;
using System.Web;
using DapperExtensions;
using Elmah;
using OnlineBase.Db;

namespace OnlineBase
{
	public class Log
	{
		private static List<LogEntry> LogEntries = new List<LogEntry>();
		private static System.Timers.Timer CommitTimer = null;
		public static LogType LogLevel = LogType.Info;
		public static string ConnectionString = null;

		public static string ServerName = "Unknown";

		public static void Debug(string message, object obj = null)
		{
			DoLog(LogType.Debug, message);
		}

		public static void Info(string message, object obj = null)
		{
			DoLog(LogType.Info, message);
		}

		public static void Warn(string message, object obj = null)
		{
			DoLog(LogType.Warn, message);
		}

		public static void Error(string message, object obj = null)
		{
			DoLog(LogType.Error, message);
		}

		public static void Fatal(string message, object obj = null)
		{
			DoLog(LogType.Fatal, message);
		}

		public static void Audit(string message, object obj = null)
		{
			DoLog(LogType.Audit, message);
		}

		static protected void DoLog(LogType logType, string message)
		{
			// The comparison uses LogType's underlying order, so only levels at or above LogLevel
			// are kept.
			if (logType < LogLevel)
				return; // No log for you

			LogEntry logEntry = new LogEntry {Level = (int) logType, Message = message};
			logEntry.RequestId = "";
			logEntry.Url = "";
			logEntry.Date = DateTime.UtcNow;
			logEntry.Server = ServerName;
			try
			{
				if (HttpContextFactory.Current != null && HttpContextFactory.Current.Handler != null)
				{
					// The id is created once per request and stored in Items, so every entry from
					// one request shares it.
					if (!HttpContextFactory.Current.Items.Contains("RequestId"))
						HttpContextFactory.Current.Items["RequestId"] = Guid.NewGuid().ToString();

					logEntry.RequestId = HttpContextFactory.Current.Items["RequestId"].ToString();
				}
			}
			catch (Exception)
			{
			}

			try
			{
				if (HttpContextFactory.Current != null && HttpContextFactory.Current.Handler != null)
				{
					logEntry.Url = HttpContextFactory.Current.Request.Url.OriginalString;
				}
			}
			catch (Exception)
			{
			}

			logEntry.IP = "";
			if (HttpContextFactory.Current != null && HttpContextFactory.Current.Handler != null)
				logEntry.IP = HttpContextFactory.Current.Request.UserHostAddress;

			lock (LogEntries)
			{
				LogEntries.Add(logEntry);
				// Only one timer exists at a time, and entries added before it fires join the same
				// batch. The handler sets CommitTimer to null, so the next entry starts a new
				// timer.
				if (CommitTimer == null)
				{
					CommitTimer = new System.Timers.Timer();
					CommitTimer.Elapsed += CommitTimer_Elapsed;
					CommitTimer.Interval = 60000; // 1 MINUTE
					CommitTimer.AutoReset = false;
					CommitTimer.Start();
				}
			}
		}

		public static void Flush()
		{
			CommitTimer_Elapsed(null, null);
		}

		private static void CommitTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			lock (LogEntries)
			try
			{
				lock (LogEntries)
				{
					CommitTimer = null;
					using (var sql = new SqlConnection(ConnectionString))
					{
						foreach (var logEntry in LogEntries)
						{
							// Server and RequestId are capped at 50 characters, Message at 4000,
							// Url at 200 and IP at 30 before insert.
							if (logEntry.Server != null && logEntry.Server.Length > 50)
								logEntry.Server = logEntry.Server.Substring(0, 50);

							if (logEntry.RequestId != null && logEntry.RequestId.Length > 50)
								logEntry.RequestId = logEntry.RequestId.Substring(0, 50);

							if (logEntry.Message != null && logEntry.Message.Length > 4000)
								logEntry.Message = logEntry.Message.Substring(0, 4000);

							if (logEntry.Url != null && logEntry.Url.Length > 200)
								logEntry.Url = logEntry.Url.Substring(0, 200);

							if (logEntry.IP != null && logEntry.IP.Length > 30)
								logEntry.IP = logEntry.IP.Substring(0, 30);

							sql.Insert(logEntry);
						}
					}
				}
			}
			catch (Exception ex)
			{

				Error er = new Elmah.Error(ex);
				ErrorLog.GetDefault(System.Web.HttpContext.Current).Log(er);
			}
			finally
			{
				// The buffer is emptied even when inserts fail, so the entries from a failed batch
				// are dropped, not retried.
				LogEntries.Clear();
			}
			
		}
	}
}
