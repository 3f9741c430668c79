/*
 * Sends an exception to Elmah through the request's error signal when a request exists, otherwise
 * straight to the default log, and falls back to Log.Error.
 */
using System;
using System.Transactions;
using System.Web;

namespace OnlineBase
{
	public class ElmahEx
	{
		public static void Log(Exception ex)
		{
			try
			{
				// Don't log if stacktrace is empty, this will crash Elmah!!!
				if (ex.StackTrace == null || ex.StackTrace.Length == 0)
				{
					try
					{
						// Throwing and catching gives an exception that was never thrown a stack
						// trace.
						throw ex;
					}
					catch (Exception e)
					{
						ex = e;
					}
				}

				if (HttpContext.Current != null)
					Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
				else
				{
					var error = new Elmah.Error(ex);
					Elmah.ErrorLog.GetDefault(HttpContext.Current).Log(error);
				}
			}
			catch (Exception)
			{
				OnlineBase.Log.Error("Could not add exception to Elmah: " + ex.Message);
			}
		}
	}
}
