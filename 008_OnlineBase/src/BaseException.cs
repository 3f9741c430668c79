/*
 * Builds an exception whose message is looked up by resource key in the OnlineBase error-message
 * resources, falling back when no key is given or the key is missing.
 */
using System;
using System.Reflection;
using System.Resources;
using OnlineBase.Resources.Language;

namespace OnlineBase
{
	public class BaseException : Exception
	{
		public BaseException(String errorname)
			: base(GetErrorMessage(errorname))
		{
		}

		/// <summary>
		/// A null name yields the page-not-found text, and a name the resources lack (GetString
		/// returns null) yields the unknown-error text.
		/// </summary>
		private static String GetErrorMessage(String errorname)
		{
			String sErrormsg = ErrorMessages.Page_Not_Found;
			if (errorname != null)
			{
				Assembly _assembly = Assembly.Load("OnlineBase");
				ResourceManager resourceManager = new ResourceManager("OnlineBase.Resources.Language.ErrorMessages", _assembly);
				sErrormsg = resourceManager.GetString(errorname);
			}
			if (sErrormsg == null)
			{
				sErrormsg = ErrorMessages.Unknown_error_occurred;
			}
			return sErrormsg;
		}
	}
}
