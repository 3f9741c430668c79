using System;
using System.Text;
using System.Web.Security;

using Pelvilin.AltaLin;

namespace Pelvilin.AltaLin
{
    public class MachineKeySingleUseTokens : SingleUseTokens
    {
        static String Purpose = "4BF19771-640F-460D-B7B6-BA2E7481E741";

        public override bool AuthorizeSingleUseToken(string token, out string userId, out string appId)
        {
            userId = null;
            appId = null;

            try
            {
                //decode and unprotect the token
                string[] purposes = new string[] {Purpose};

                //we use # as a delmiter
                //cant use & cause it wont work in a querystring for a get style request.
                //cant use : cause it wont work in a querystring for a get style request.
                string[] values = Encoding.ASCII.GetString(System.Web.Security.MachineKey.Unprotect(Convert.FromBase64String(token),purposes)).Split('#');

                if (values.Length != 4)
                    return false;

                userId = values[0];
                DateTime expireDate = new DateTime(Int64.Parse(values[1]));
                appId = values[2];

                //if no appId was actually set, set it back to null
                if (appId == "")
                    appId = null;

                if (expireDate < DateTime.UtcNow)
                    return false;

                //each token may only be accepted once
                return MarkUsed(values[3], expireDate);


            }
            catch
            {
                return false;
            }


        }


        public override string CreateSingleUseToken(string userId, DateTime expireDate, string appId = null)
        {

            //we use # as a delmiter
            //cant use & cause it wont work in a querystring for a get style request.
            //cant use : cause it wont work in a querystring for a get style request.

            if (appId == null)
                appId = "";

            string message = userId + "#" + expireDate.Ticks + "#" + appId + "#" + Guid.NewGuid().ToString();

            string[] purposes = new string[] { Purpose };

            string protectedda = Convert.ToBase64String(MachineKey.Protect(Encoding.ASCII.GetBytes(message),purposes));
            return protectedda;
        }
    }
}
