/*
 * Issues and checks single-use tokens. The user id, expiry ticks, app id and a fresh GUID are
 * joined with '#', protected by MachineKey under a fixed purpose and Base64-encoded. Checking
 * reverses this, rejects expired or malformed tokens and consumes the GUID through MarkUsed.
 */
using Pelvilin.AltaLin;
using System;
using System.Text;
using System.Web.Security;

namespace SharedWorkspace.Auth
{
    public class SWSingleUseTokens : SingleUseTokens
    {
        /// <summary>
        /// Data protected under any other purpose will not unprotect here.
        /// </summary>
        private static string Purpose = "4BF19771-640F-460D-B7B6-BA2E7481E741";

        public SWSingleUseTokens()
        {

        }

        public override string CreateSingleUseToken(string userId, DateTime expireDate, string appId = null)
        {
            if (appId == null) appId = "";
            // User "u1" with no app id gives "u1#<ticks>##<guid>"; a '#' inside the user or app id
            // yields more than four parts, which checking rejects.
            string data = userId + "#" + expireDate.Ticks + "#" + appId + "#" + Guid.NewGuid().ToString();
            string[] purposes = { Purpose };
            string encoded = Convert.ToBase64String(MachineKey.Protect(Encoding.ASCII.GetBytes(data), purposes));

            return encoded;
        }

        public override bool AuthorizeSingleUseToken(string token, out string userId, out string appId)
        {
            userId = null;
            appId = null;

            try
            {
                string[] purposes = { Purpose };
                byte[] bytes = MachineKey.Unprotect(Convert.FromBase64String(token), purposes);
                string decoded = Encoding.ASCII.GetString(bytes);

                string[] vales = decoded.Split('#');

                if (vales.Length != 4) return false;

                userId = vales[0];
                // These ticks are compared with UtcNow, so the expiry given at creation is treated
                // as UTC.
                DateTime expireDate = new DateTime(long.Parse(vales[1]));
                appId = vales[2];

                if (appId == "") appId = null;

                if (expireDate < DateTime.UtcNow) return false;

                // Each token is accepted only once.
                return MarkUsed(vales[3], expireDate);
            }
            catch
            {
                return false;
            }
        }
    }
}
