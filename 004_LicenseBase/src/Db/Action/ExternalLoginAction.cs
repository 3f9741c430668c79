/*
 * Static helpers for external login records. Lookups delegate to LicenseContext.Current, and
 * insert, update and delete go straight through DapperExtensions on the context connection.
 * HandleCBActivation either applies a purchase to an existing user or creates a new user.
 * CreateDemo builds an activated demo account for an unused external login. CreateExternalLogin
 * links a login to a user after checking that the email isn't held by another user. Failures are
 * thrown as BaseException subclasses carrying short string keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DapperExtensions;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using Microsoft.AspNet.Identity.Owin;
using OnlineBase;
using OnlineBase.Models;

namespace LicenseBase.Db.Action
{
    public class ExternalLoginAction
    {
        public static ExternalLoginEntry GetExternalLogin(string loginProvider, string loginProviderKey)
        {
           return LicenseContext.Current.GetExternalLogin(loginProvider, loginProviderKey);
        }

        public static ExternalLoginEntry GetExternalLogin(Guid UserId, string loginProvider)
        {
            return LicenseContext.Current.GetExternalLogin(UserId, loginProvider);
        }

        public static ExternalLoginEntry[] GetExternalLoginsByUser(Guid UserId)
        {
            return LicenseContext.Current.GetExternalLoginsByUser(UserId);
        }

        public static List<JSONExternalLoginEntry> GetJSONExternalLoginsByUser(Guid userid)
        {
            var entries = LicenseContext.Current.GetExternalLoginsByUser(userid);

            // An empty result gives null, not an empty list, so callers must check for null.
            if (entries.Count() < 1)
                return null;

            List<JSONExternalLoginEntry> jsonentries = new List<JSONExternalLoginEntry>();
            foreach (var entry in entries)
            {
                // The converter factory returns a general object that is cast here; any other
                // result type would fail with InvalidCastException.
                JSONExternalLoginEntry json = (JSONExternalLoginEntry)OnlineBase.Converter.JsonConverterFactory.Instance.Convert(entry);
                jsonentries.Add(json);
            }

            return jsonentries;
        }

        public static void DeleteExternalLogin(ExternalLoginEntry externalLogin)
        {
            DapperExtensions.DapperExtensions.Delete(LicenseContext.Current.Connection, externalLogin);
        }

        public static void UpdateExternalLogin(ExternalLoginEntry externalLogin)
        {
            DapperExtensions.DapperExtensions.Update(LicenseContext.Current.Connection, externalLogin);
        }

        public static void AddExternalLogin(ExternalLoginEntry externalLogin)
        {
            DapperExtensions.DapperExtensions.Insert(LicenseContext.Current.Connection, externalLogin);
        }

        /// <summary>
        /// This works only for a customer that exists and is not yet active. It creates a user with
        /// the login's email and default name, passes a random GUID string as the password, and
        /// then activates the customer.
        /// </summary>
        public static JSONUserExtended HandleCBExternalPurchaseNewUser(Guid customerid, ExternalLoginInfo eli)
        {
            var ca = new CustomerAction(customerid);
            if (ca.Customer == null)
                throw new CustomerAction.UnknownCustomer();

            if (ca.Customer.Active)
                throw new CustomerAction.AlreadyActive();

            var ju = UserAction.CreateUser(eli.Email, Guid.NewGuid().ToString(), eli.DefaultUserName, true, customerid, true, true, String.Empty);
            ca.Activate(true);
            return ju;
        }

        /// <summary>
        /// A user already found through the external login gets the purchase applied directly.
        /// Otherwise the user is looked up by the login email, and if none exists a new user is
        /// created and that result is returned at once. On the other paths the result is the user's
        /// extended JSON, read after activation.
        /// </summary>
        public static JSONUserExtended HandleCBActivation(DbUser user, ExternalLoginInfo loginInfo, Guid customerid)
        {
            if (user != null)
            {
                var ca = new CustomerAction(customerid);
                ca.ActivateCBPurchaseExistingUser(user);
            }
            else
            {
                //There was no external login, first try to find user by email
                user = UserAction.Get(loginInfo.Email);
                //if we did not find user then we will create a user with external login
                if (user == null)
                {
                    return HandleCBExternalPurchaseNewUser(customerid, loginInfo);
                }
                //if we found a user then she must change password later if she has forgotten it
                else
                {
                    var ca = new CustomerAction(customerid);
                    ca.ActivateCBPurchaseExistingUser(user);
                }
            }

            var ua = new UserAction(user.Id);
            return ua.GetJsonUserExtended();
        }
        
        public class ExternalLoginAlreadyUsed : OnlineBase.BaseException
        {
            public ExternalLoginAlreadyUsed() : base("ExternalLoginAlreadyUsed") { }
        }
        
        public static JSONUserExtended CreateDemo(ExternalLoginInfo loginInfo, string purpose)
        {
            // A login already bound to a user cannot create a second demo account.
            if (UserLogin.GetUserByExternalLogin(loginInfo.Login.LoginProvider, loginInfo.Login.ProviderKey) != null)
                throw new ExternalLoginAction.ExternalLoginAlreadyUsed();


            // A random GUID string goes in the password position, and the new user is activated
            // right away.
            var juser = LicenseAction.CreateDemo(loginInfo.Email, Guid.NewGuid().ToString(), loginInfo.DefaultUserName, null, Applications.CBWebAccount, false, purpose);

            var ua = new UserAction(juser.UserId);
            ua.ActivateUser(true);
            
            return juser;
        }

        public class EmailUsedByOtherUser : OnlineBase.BaseException
        {
            public EmailUsedByOtherUser() : base("EmailUsedByOtherUser") { }
        }

        public static ExternalLoginEntry CreateExternalLogin(Guid userId, ExternalLoginInfo eli)
        {
            // The email check is skipped when the provider gives no email; an email owned by the
            // same user is allowed.
            if (eli.Email != null)
            {
                var du = UserAction.Get(eli.Email);
                if (du != null && userId != du.Id)
                    throw new EmailUsedByOtherUser();
            }

            ExternalLoginEntry externalLoginEntry = new ExternalLoginEntry()
            {
                Email = eli.Email,
                Provider = eli.Login.LoginProvider,
                ProviderKey = eli.Login.ProviderKey,
                UserId = userId
            };

            AddExternalLogin(externalLoginEntry);
            return externalLoginEntry;
        }
    }
}
