/*
 * An exception that carries one of two auth failure kinds plus optional free-text detail for the
 * catcher.
 */
using System;
using System.Web;

namespace SharedWorkspace.Auth
{
    public enum AuthExceptionType
    {
        WaitNextLogin,
        NotActive
    }
    public class AuthException: Exception
    {
        public AuthExceptionType AuthExceptionType { get; set; }
        public string AdditionalInfo { get; set; }
    }
}
