/*
 * Authenticates users by name and password, with login throttling and, for one app id, an MVO
 * license check. For a new identity it fills the ticket with name, email, license and access
 * properties. Windows logins are always refused, existing identities are neither refreshed nor
 * rechecked, and refresh-token bans and checks go through InvalidTokenHandler.
 */
using LicenseBase.Db.Action;
using Pelvilin.AltaLin;
using OnlineBase;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IdentityModel.Claims;
using Pelvilin.AltaLin.AppOverrides;
using WorkServer.Hubs;

namespace SharedWorkspace.Auth
{
    public class SWUserAuth : UserAuth
    {
        public override bool AuthorizeUser(string username, string password, string appId, out string id, IAuthType authtype)
        {
            id = null;


            // A positive wait counts as another failed attempt and throws, with the seconds left
            // in AdditionalInfo.
            int timeTilNext = UserLogin.GetSecondsToNextLoginAttempt(username);
            if (timeTilNext > 0)
            {
                UserLogin.UserFailedLogin(username);
                throw new OnlineBase.AuthException
                {
                    AuthExceptionType = OnlineBase.AuthExceptionType.WaitNextLogin,
                    AdditionalInfo = timeTilNext.ToString()
                };
            }

            // Null covers both an unknown name and a wrong password; each counts as a failure and
            // returns false instead of throwing.
            var user = UserLogin.GetUserAndValidatePassword(username, password);

            if (user == null)
            {
                UserLogin.UserFailedLogin(username);
                return false;
            }

            // This is checked only after the password matches, so the not-active error appears
            // only with correct credentials.
            if (!user.Active)
                throw new OnlineBase.AuthException { AuthExceptionType = OnlineBase.AuthExceptionType.NotActive };

            // Success is recorded before the MVO check, so a refusal there still follows a
            // recorded successful login.
            UserLogin.UserSuccessLogin(username, user);

            var userAction = new UserAction(user);
            
            //Check if user has correct license for MVO
            if (appId == "MVOnlineWebsite")
            {
                // A customer without an MVO license gets a demo license and the login succeeds;
                // with one, the user's own MVO access decides.
                if (new CustomerAction(user.Customer_Id).HasMVOLicense())
                {
                    if (!userAction.HasAccessToMVO()) return false;
                }
                else
                {
                    new CustomerAction(user.Customer_Id).AddMVODemoLicense();
                }
            }    

            id = user.Id.ToString();
            return true;
        }

        protected override bool AuthorizeWindowsUser(string windowsUsername, out string id)
        {
            // Windows logins always fail with a null id.
            id = null;
            return false;
        }

        protected override void UpdateNewIdentity(TicketWrapper ticketWrapper)
        {
            var userId = ticketWrapper.UserId;
            var appId = ticketWrapper.AppId;

            var userAction = new UserAction(Guid.Parse(userId));

            var user = UserAction.Get(Guid.Parse(userId));

            ticketWrapper.SetProperty(ClaimTypes.Name, user.Name);

            if (user.Email != null)
            {
                ticketWrapper.SetProperty(ClaimTypes.Email, user.Email);
            }

            var customer = new CustomerAction(user.Customer_Id);

            IEnumerable<LicenseBase.Db.Model.License> licenses = customer.GetLicenses();

            // Application ids are joined with ';', so licenses for A and B give "A;B", and no
            // licenses give an empty string.
            string licenseTypes = "";
            foreach (LicenseBase.Db.Model.License license in licenses)
            {
                if (licenseTypes != "")
                {
                    licenseTypes += ";";
                }
                licenseTypes += license.ApplicationId;
            }

            ticketWrapper.SetProperty("LicenseTypes", licenseTypes);
            // Flags are stored as "1" or "0", and a null app id is stored as an empty string.
            ticketWrapper.SetProperty("Admin", user.Admin ? "1" : "0");
            ticketWrapper.SetProperty("ALTALIXAccess", userAction.HasAccessToSW() ? "1" : "0");
            ticketWrapper.SetProperty("AppId", appId ?? "");
            ticketWrapper.SetProperty("MaxFileCount", userAction.GetMaxFileCount().ToString());
            ticketWrapper.SetProperty("Storage", userAction.GetSpace().ToString());
            ticketWrapper.SetProperty("AcceptedAulaALTALIX", user.AcceptedSWSEULA ? "1" : "0");
            ticketWrapper.SetProperty("AcceptedAulaMVO", userAction.HasAcceptedMVOEULA() ? "1" : "0");

        }

        /// <summary>
        /// Left empty, so an existing ticket keeps its properties unchanged.
        /// </summary>
        public override void UpdateExistingIdentity(TicketWrapper ticketWrapper)
        {

        }

        public override bool UserStillValid(string userId)
        {
            // Every user id is reported as still valid.
            return true;
        }

        public override void BanTokenId(string refreshTokenId, DateTime monitorExpireUtc)
        {
            InvalidateToken(refreshTokenId, monitorExpireUtc);
        }

        public static void InvalidateToken(string refreshTokenId, DateTime monitorExpireUtc)
        {
            // The ban is spread to all instances through InvalidTokenHandler together with the
            // given expiry.
            InvalidTokenHandler.InvalidateTokenOnAllInstances(refreshTokenId, monitorExpireUtc);
        }

        public override bool TokenIdIsValid(string refreshTokenId)
        {
            return InvalidTokenHandler.TokenIdIsValid(refreshTokenId);
        }
    }
}
