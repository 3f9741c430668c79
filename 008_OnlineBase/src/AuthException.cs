/*
 * Exception carrying an auth failure category and optional extra detail text.
 */
using System;

namespace OnlineBase
{
	public class AuthException : Exception
	{
		public AuthExceptionType AuthExceptionType { get; set; }
		public string AdditionalInfo { get; set; }
	}
}
