using System.Web;

namespace OnlineBase
{
	// HttpContextFactory.Current()   Purpose:   Allows access to the Current HttpContext for the request with a simple interface. Not directly related Mvc, but can replace the HttpContext.Current .net object. 

	public class HttpContextFactory
	{
		/// <summary>
		/// A per-thread override set by SetCurrentContext takes precedence over the real request
		/// context.
		/// </summary>
		[System.ThreadStatic]
		static HttpContextBase m_context;

		public static HttpContextBase Current {
			get
			{
				if (m_context != null)
					return m_context;
				if (HttpContext.Current == null)
					return null;
				// A new wrapper is created on every access, so callers should not compare
				// instances.
				return new HttpContextWrapper(HttpContext.Current);
			}
		}

		public static void SetCurrentContext(HttpContextBase context)
		{
			HttpContextFactory.m_context = context;
		}
	}
}
