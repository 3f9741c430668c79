/*
 * Gathers named statistics between ticks and periodically hands one INSERT statement to the
 * handler. Initialize stores the handler, aligns LastSubmit to a tick grid and starts a 100 ms
 * timer that calls OnTick on the static Instance. The Add methods accumulate values under the
 * instance lock. Once a full TickTime has passed since LastSubmit, OnTick builds the SQL, clears
 * the per-period values and advances LastSubmit by one tick. Initialize must run before OnTick or
 * BuildSql, because both read StatHandler.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace OnlineBase
{
	/// <summary>
	/// Contains reports for graphing server efficiency
	/// </summary>
	public class ServerStat
	{
		/// <summary>
		/// Constants are never cleared by OnTick, so they are repeated in every period's row.
		/// </summary>
		protected Dictionary<string, string> m_Constants = new Dictionary<string, string>();
		protected Dictionary<string, int> m_Values = new Dictionary<string, int>();
		protected Dictionary<string, int> m_CountValues = new Dictionary<string, int>();

		protected Dictionary<string, string> m_Strings = new Dictionary<string, string>();

		/// <summary>
		/// Maps every name seen so far to its type letter and is never cleared, so the number of
		/// varN columns only grows.
		/// </summary>
		protected Dictionary<string, string> m_varNames = new Dictionary<string, string>();

		protected static ServerStat g_ServerStat = null;

		protected DateTime LastSubmit { get; set; }

		protected iServerStatHandler StatHandler { get; set; }
		protected string ServerName { get; set; }

		public bool Enabled { get; set; }

		public static ServerStat Instance
		{
			get
			{
				if (g_ServerStat == null)
				{
					g_ServerStat = new ServerStat();
				}
				return g_ServerStat;
			}
		}


		public void Initialize(iServerStatHandler handler)
		{
			this.StatHandler = handler;
			Enabled = true;
			DateTime now = DateTime.UtcNow;

			// Example: with a 5 minute TickTime at 10:12, the loop starts one tick before the 1st
			// of the month and stops at 10:10, the first grid point not before 10:07.
			LastSubmit = new DateTime(now.Year, now.Month, 1) - StatHandler.TickTime;

			while (LastSubmit < now - StatHandler.TickTime)
				LastSubmit += StatHandler.TickTime;

			var timer = new System.Timers.Timer(100);
			// The timer calls Instance, not this, so it only reaches this object when it is the
			// singleton.
			timer.Elapsed += (sender, e) => Instance.OnTick();
			timer.Start();
		}

		public void SetServerName(string name) { ServerName = name; }


		public void AddValue(string name, int value)
		{
			lock (this)
			{
				// While disabled, incoming values are dropped rather than queued.
				if (!Enabled) return;
				if (!m_Values.ContainsKey(name)) m_Values.Add(name, 0);
				m_Values[name] += value;
			}
		}

		public void AddCount(string name, int value)
		{
			lock (this)
			{
				if (!Enabled) return;
				if (!m_CountValues.ContainsKey(name)) m_CountValues.Add(name, 0);
				m_CountValues[name] += value;
			}
		}

		public void AddString(string name, string value)
		{
			lock (this)
			{
				if (!Enabled) return;
				if (m_Strings.ContainsKey(name)) m_Strings.Remove(name);
				m_Strings.Add(name, value);
			}
		}

		public void AddConstant(string name, object value)
		{
			lock (this)
			{
				if (!Enabled) return;
				if (m_Constants.ContainsKey(name)) m_Constants.Remove(name);
				m_Constants.Add(name, value.ToString());
			}
		}


		public void OnTick()
		{
			string sql;

			lock (this)
			{
				if (!Enabled) return;
				// Nothing is sent until a full TickTime has passed since LastSubmit.
				if (LastSubmit + StatHandler.TickTime > DateTime.UtcNow) return;

				StatHandler.OnBeforeSend();

				sql = BuildSql();

				// Only the per-period maps are reset. Constants and m_varNames persist.
				m_Values.Clear();
				m_CountValues.Clear();
				m_Strings.Clear();

				try
				{
					StatHandler.SqlReady(sql);
				}
				catch (Exception)
				{
				}
				// LastSubmit moves by one tick, not to now, so missed periods are caught up one
				// per timer callback. It still advances when SqlReady throws.
				LastSubmit += StatHandler.TickTime;
			}
		}

		public string BuildSql()
		{
			string sql;

			lock (this)
			{
				sql = "INSERT INTO ";
				sql += StatHandler.TableName + " (";
				sql += StatHandler.DateField + ", ";
				sql += StatHandler.DurationField + ", ";
				sql += "Server";

				foreach (string f in m_Constants.Keys)
				{
					// Constants and strings share the letter "S".
					if (!m_varNames.ContainsKey(f)) m_varNames.Add(f, "S");
				}

				foreach (string f in m_Values.Keys)
				{
					if (!m_varNames.ContainsKey(f)) m_varNames.Add(f, "V");
				}

				foreach (string f in m_CountValues.Keys)
				{
					if (!m_varNames.ContainsKey(f)) m_varNames.Add(f, "C");
				}

				foreach (string f in m_Strings.Keys)
				{
					if (!m_varNames.ContainsKey(f)) m_varNames.Add(f, "S");
				}

				for (int i = 1; i <= m_varNames.Count; i++)
				{
					sql += ", var" + i;
				}

				sql += ") VALUES (";
				sql += "'" + LastSubmit.ToString("yyyyMMdd HH:mm:ss") + "'";
				sql += ", " + StatHandler.TickTime.TotalSeconds;
				sql += ", '" + EscapeSql(ServerName) + "'";

				foreach (KeyValuePair<string, string> pair in m_varNames)
				{
					// Each value is encoded as 'name:letter:value'. Two AddValue calls of 3 and 4
					// for hits give 'hits:V:7'. A known name with no value this period gives
					// 'hits:V:'.
					sql += ", '" + EscapeSql(pair.Key) + ":" + pair.Value + ":";

					if (m_Constants.ContainsKey(pair.Key)) sql += EscapeSql(m_Constants[pair.Key]);
					if (m_Values.ContainsKey(pair.Key)) sql += m_Values[pair.Key];
					if (m_CountValues.ContainsKey(pair.Key)) sql += m_CountValues[pair.Key];
					if (m_Strings.ContainsKey(pair.Key)) sql += EscapeSql(m_Strings[pair.Key]);
					sql += "'";
				}
				sql += ");";
			}
			return sql;
		}

		private static string EscapeSql(string value)
		{
			// Doubles single quotes. Null is returned unchanged.
			return value == null ? value : value.Replace("'", "''");
		}
	}
}
