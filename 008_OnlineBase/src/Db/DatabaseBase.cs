/*
 * Base for database wrappers that keep one open SqlConnection per HTTP request, cached in the
 * request's Items under a name. Outside a request the wrapper is kept in a static field that the
 * subclass passes by reference. GetCurrent creates and opens the wrapper on first use, with
 * retries. ResetConnection disposes and forgets the wrapper so the next GetCurrent opens a fresh
 * one. The constructor resolves "name=" connection strings through Settings.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Web;

namespace OnlineBase.Db
{
	public class DatabaseBase<T> : IDisposable where T : DatabaseBase<T>
	{
		static protected T GetCurrent(string name, ref T _current, Func<T> constructor)
		{
			DateTime? giveUpTime = null;
			int retryDelay = 5000;
			int waited = 0;
			bool failed = false;

			// SqlConnection needs retry logic!
			while (true)
			{
				try
				{
					if (HttpContextFactory.Current == null)
					{
						if (_current == null)
						{
							try
							{
								_current = constructor();
								_current.Connection.Open();
							}
							catch (Exception)
							{
								// Clearing the field keeps a wrapper whose connection failed to
								// open from being returned on the next attempt.
								_current = null;
								throw;
							}
						}
						if (failed)
							Log.Warn("Could not access database " + name + " for " + waited + "ms, but access succeeded.");
						return _current;
					}

					if (!HttpContextFactory.Current.Items.Contains(name))
					{
						var current = constructor();
						current.Connection.Open();
						HttpContextFactory.Current.Items[name] = current;
					}

					if (failed)
						Log.Warn("Could not access database " + name + " for " + waited + "ms, but access succeeded.");
					return HttpContextFactory.Current.Items[name] as T;
				}
				catch (Exception ex)
				{
					failed = true;
					if (!giveUpTime.HasValue)
						giveUpTime = DateTime.UtcNow + TimeSpan.FromSeconds(65);

					if (DateTime.UtcNow > giveUpTime)
					{
						Log.Error("Exception on database: " + name + ", " + ex.Message);
						throw;
					}
				}

				// Delays double from 5 s, so retries come about 5, 15, 35 and 75 seconds after the
				// first failure. A failure at 75 s is past the 65 s deadline set on the first
				// failure, so that exception is rethrown.
				waited += retryDelay;
				Thread.Sleep(retryDelay);
				retryDelay *= 2;
			}
		}

		static protected void ResetConnection(string name, ref T _current)
		{
			if (HttpContextFactory.Current == null)
			{
				if (_current != null)
				{
					_current.Dispose();
					_current = null;
				}
				return;
			}

			if (HttpContextFactory.Current.Items.Contains(name))
			{
				var dbCurrent = HttpContextFactory.Current.Items[name] as T;
				dbCurrent.Dispose();
				HttpContextFactory.Current.Items.Remove(name);
			}
		}


		public SqlConnection Connection { get; protected set; }

		public string connectionstring { get; set; }


		public DatabaseBase(string connectionstring)
		{
			if (connectionstring == null)
				throw new Exception("Connectionstring to database is null");

			// A value like "name=Main" is replaced by the connection string that Settings returns
			// for "Main".
			if (connectionstring.StartsWith("name="))
			{
				string name = connectionstring.Substring(5);
				connectionstring = Settings.GetConnectionString(name);
			}

			this.connectionstring = connectionstring;
			Connection = new SqlConnection {ConnectionString = connectionstring};
		}

		#region IDisposable implementation

		public void Dispose()
		{
			if (Connection != null)
			{
				Connection.Dispose();
				Connection = null;
			}
		}

		#endregion
	}
}
