/*
 * Reads and stores SSO login records, keyed by purpose and school ID, through the current
 * LicenseContext, and declares an exception type that carries only a message.
 */
using Dapper;
using DapperExtensions;
using LicenseBase.Db;
using LicenseBase.Db.Model;
using System;
using System.Web;

namespace LicenseBase.Db.Action
{
    public class SSO_LoginAction
    {
        public static SSO_Login GetSSOLogin(string purpose, string schoolId)
        {
            return LicenseContext.Current.GetSSOLogin(purpose, schoolId);
        }

        public static void CreateSSOLogin(string purpose, string schoolId, string schoolName, DateTime ExpireDate)
        {
            SSO_Login ssoLogin = new SSO_Login() { ExpireDate = ExpireDate, Purpose = purpose, SchoolId = schoolId, SchoolName = schoolName};
            // DapperExtensions maps the new record to its table and inserts it on the connection
            // held by LicenseContext.Current.
            LicenseContext.Current.Connection.Insert<SSO_Login>(ssoLogin);
        }
    }

    public class KnownException : Exception
    {
        public KnownException(string message) : base(message) { }
    }
}
