// A stand-in for the Elmah package (ErrorSignal, ErrorLog, Error, SqlErrorLog, ErrorLogModule), written for this
// project: only the members the project calls. SqlErrorLog stores each error as a row of the ELMAH_Error table;
// ErrorLogModule (registered in the site's Web.config) stores each unhandled error of a request there too.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web;

namespace Elmah
{
	public class Error
	{
		public Exception Exception { get; private set; }
		public string ApplicationName { get; private set; }
		public string HostName { get; private set; }
		public string Type { get; private set; }
		public string Source { get; private set; }
		public string Message { get; private set; }
		public string Detail { get; private set; }
		public string User { get; private set; }
		public int StatusCode { get; private set; }
		public DateTime Time { get; private set; }

		public Error(Exception e) : this(e, null) { }

		public Error(Exception e, HttpContext context)
		{
			if (e == null) throw new ArgumentNullException("e");
			Exception = e;
			Type = e.GetType().FullName;
			Source = e.Source;
			Message = e.Message;
			Detail = e.ToString();
			Time = DateTime.UtcNow;
			HostName = Environment.MachineName;
			ApplicationName = System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath ?? AppDomain.CurrentDomain.FriendlyName;
			var http = e as HttpException;
			if (http != null) StatusCode = http.GetHttpCode();
			if (context != null && context.User != null && context.User.Identity != null)
				User = context.User.Identity.Name;
		}
	}

	public abstract class ErrorLog
	{
		/// <summary>Stores the error and returns its id.</summary>
		public abstract string Log(Error error);

		/// <summary>The SQL log on the ElmahConnectionString connection string when the config has one, else an in-memory log.</summary>
		public static ErrorLog GetDefault(HttpContext context)
		{
			var cs = ConfigurationManager.ConnectionStrings["ElmahConnectionString"];
			if (cs != null && !string.IsNullOrEmpty(cs.ConnectionString))
				return new SqlErrorLog(cs.ConnectionString);
			return new MemoryErrorLog();
		}
	}

	public class MemoryErrorLog : ErrorLog
	{
		public static readonly List<Error> Errors = new List<Error>();

		public override string Log(Error error)
		{
			lock (Errors) Errors.Add(error);
			return Guid.NewGuid().ToString();
		}
	}

	public class SqlErrorLog : ErrorLog
	{
		public string ConnectionString { get; private set; }

		public SqlErrorLog(string connectionString)
		{
			if (string.IsNullOrEmpty(connectionString)) throw new ArgumentNullException("connectionString");
			ConnectionString = connectionString;
		}

		public override string Log(Error error)
		{
			var id = Guid.NewGuid();
			using (var connection = new SqlConnection(ConnectionString))
			using (var command = connection.CreateCommand())
			{
				command.CommandText = "INSERT INTO [ELMAH_Error] ([ErrorId], [Application], [Host], [Type], [Source], [Message], [User], [StatusCode], [TimeUtc], [Detail]) " +
					"VALUES (@ErrorId, @Application, @Host, @Type, @Source, @Message, @User, @StatusCode, @TimeUtc, @Detail)";
				command.Parameters.AddWithValue("@ErrorId", id);
				command.Parameters.AddWithValue("@Application", Cut(error.ApplicationName, 60));
				command.Parameters.AddWithValue("@Host", Cut(error.HostName, 50));
				command.Parameters.AddWithValue("@Type", Cut(error.Type, 100));
				command.Parameters.AddWithValue("@Source", Cut(error.Source, 60));
				command.Parameters.AddWithValue("@Message", Cut(error.Message, 500));
				command.Parameters.AddWithValue("@User", Cut(error.User, 50));
				command.Parameters.AddWithValue("@StatusCode", error.StatusCode);
				command.Parameters.AddWithValue("@TimeUtc", error.Time);
				command.Parameters.AddWithValue("@Detail", (object)error.Detail ?? DBNull.Value);
				connection.Open();
				command.ExecuteNonQuery();
			}
			return id.ToString();
		}

		private static object Cut(string value, int length)
		{
			if (value == null) return DBNull.Value;
			return value.Length > length ? value.Substring(0, length) : value;
		}
	}

	public class ErrorSignal
	{
		private readonly HttpContext m_context;

		private ErrorSignal(HttpContext context)
		{
			m_context = context;
		}

		public static ErrorSignal FromCurrentContext()
		{
			return new ErrorSignal(HttpContext.Current);
		}

		/// <summary>
		/// Writes the exception to the default log, with or without a current request; a failing log must
		/// not replace the caller's exception.
		/// </summary>
		public void Raise(Exception e)
		{
			try
			{
				// ErrorLogModule leaves out an unhandled error that was raised already, itself or as an inner exception.
				for (var x = e; m_context != null && x != null; x = x.InnerException) m_context.Items[x] = true;
				ErrorLog.GetDefault(m_context).Log(new Error(e, m_context));
			}
			catch (Exception logFailure)
			{
				Trace.WriteLine("Elmah: could not log " + e.GetType().Name + ": " + logFailure.Message);
			}
		}
	}

	/// <summary>Stores each unhandled error of a request in the default log, unless the code raised it already.</summary>
	public class ErrorLogModule : IHttpModule
	{
		public void Init(HttpApplication application)
		{
			application.Error += (sender, args) =>
			{
				var context = ((HttpApplication)sender).Context;
				var error = context.Server.GetLastError();
				for (var e = error; e != null; e = e.InnerException)
					if (context.Items.Contains(e)) return;
				if (error != null) ErrorSignal.FromCurrentContext().Raise(error);
			};
		}

		public void Dispose() { }
	}
}
