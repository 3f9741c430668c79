/*
 * Parses a string into a Guid, throwing a 400 HttpExceptionEx when it is not valid.
 */
using System;

namespace OnlineBase.Model
{
	public static class GuidExtrension
	{
		public static Guid String2Guid(this String str)
		{
			str.TrimStart(new char[] {'{'});
			str.TrimEnd(new char[] {'{'});
			Guid guid;
			if (Guid.TryParse(str, out guid))
				return guid;
			throw new HttpExceptionEx(400, "Not valid Guid");
		}
	}
}
