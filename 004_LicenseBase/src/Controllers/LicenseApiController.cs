/*
 * Serves Web API endpoints for the signed-in customer's subscriptions, account data and users,
 * plus anonymous endpoints for password reset, activation, customer merges and demo signup. Most
 * actions take the customer from `UserLogin.CurrentUser.DbUser.Customer_Id` and hand the work to
 * `CustomerAction`, `LicenseAction`, `UserAction`, `MergeAction` or `MailAction`. Anonymous
 * actions report failures as `BadRequest` with an "errorcode" header, and they add
 * "Access-Control-Expose-Headers" so cross-origin scripts can read that header. Admin-only actions
 * either throw `UnauthorizedAccessException` or return `BadRequest`.
 */
using LicenseBase.Db.Action;
using LicenseBase.JSON;
using OnlineBase.Models;
using ALTALIXBase;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web;
using OnlineBase;
using LicenseBase.Db.Model;
using LanguageResources = OnlineBase.Resources.Language;

namespace LicenseBase.Controllers
{
    public class LicenseApiController : LicenseBaseApiController
    {

		[HttpPost]
        public IHttpActionResult CancelSubscription()
        {
			try
			{
				// Looks up the ALTALIX subscription id of the current customer and cancels it; any
				// exception, from either the lookup or the cancel, becomes the same localized
				// generic error.
				CleverbridgeActionNew.CancelSubscription(new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetALTALIXSubscriptionId());
			}
			catch (Exception ex)
			{
				return BadRequest(LanguageResources.ErrorMessages.Unknown_error_occurred);
			}
			return Ok();
        }
		[HttpPost]
		public IHttpActionResult CancelMVOSubscription()
		{
			try
			{
				// Same flow as `CancelSubscription`, but it uses the customer's MVO subscription
				// id.
				CleverbridgeActionNew.CancelSubscription(new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetMVOSubscriptionId());
			}
			catch (Exception ex)
			{
				return BadRequest(LanguageResources.ErrorMessages.Unknown_error_occurred);
			}
			return Ok();
		}
		[HttpPost]
		public IHttpActionResult ActivateSubscription()
		{
			try
			{
				// Reactivates the ALTALIX subscription; failures are collapsed into the generic
				// error as above.
				CleverbridgeActionNew.ActivateSubscription(new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetALTALIXSubscriptionId());
			}
			catch (Exception ex)
			{
				return BadRequest(LanguageResources.ErrorMessages.Unknown_error_occurred);
			}
			return Ok();
		}
		[HttpPost]
		public IHttpActionResult ActivateMVOSubscription()
		{
			try
			{
				// Reactivates the MVO subscription with the same error handling.
				CleverbridgeActionNew.ActivateSubscription(new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetMVOSubscriptionId());
			}
			catch (Exception ex)
			{
				return BadRequest(LanguageResources.ErrorMessages.Unknown_error_occurred);
			}
			return Ok();
		}

        [HttpPost]
        public IHttpActionResult UpdateCustomer(JSONCustomer customer)
        {
			// A non-admin caller gets a thrown exception rather than an HTTP result, so the status
			// code comes from Web API's exception handling (500 by default).
			if (UserLogin.CurrentUser.DbUser.Admin == false)
				throw new UnauthorizedAccessException("Only admin");

            new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).Rename(customer.Name);
            return Ok();
        }

		/// <summary>
		/// `OverrideAuthorization` drops inherited authorization filters, and `Authorize` then
		/// requires only an authenticated user, so non-admins can call this action too.
		/// </summary>
		[HttpGet]
		[OverrideAuthorization]
		[Authorize]
		public IHttpActionResult GetAdminEmails()
		{
			List<string> emails = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetAdminEmails(2);
			return Ok(emails);
		}

        [HttpGet]
        public IHttpActionResult GetRemainingALTALIXLicenseCount()
        {
            // Reads `Admin` on `CurrentUser` itself, not on `DbUser`; a non-admin gets 400 "Access
            // denied" instead of an exception.
            if (UserLogin.CurrentUser.Admin)
            {
                int count = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetAvailableALTALIXLicenseCount();
                return Ok(count);
            }
            else
                return BadRequest("Access denied");
        }

		[HttpGet]
		public IHttpActionResult GetCustomerMVOAccountData()
		{
			// The caller's address comes from `UserHostAddress`, which is the nearest peer, so
			// behind a proxy it is the proxy's address.
			string ip = System.Web.HttpContext.Current.Request.UserHostAddress;
			var jsonAccount = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetCustomerMVOAccountData(ip);
			return Ok(jsonAccount);
		}

		[HttpGet]
		public IHttpActionResult GetBillingInformation()
		{
			var payments = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetPayments(Applications.MVO);
			return Ok(payments);
		}
		
		[HttpGet]
		public IHttpActionResult GetCompanyInfoData()
		{
			var data = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetCompanyInfoData();
			return Ok(data);
		}

		[HttpPost]
		public IHttpActionResult ChangeCountSecondCall(System.Guid licenseid, Int32 count)
		{
			new LicenseBase.Db.Action.LicenseAction(licenseid).ChangeCountSecondCall(count, false);
			return Ok();
		}




		[HttpPost]
		[AllowAnonymous]
		public IHttpActionResult ResetPassword(string email, string language = null)
		{
			// Sets the thread culture before any lookup so that culture-dependent resources later
			// in this request use the requested language; an unknown culture name makes the
			// `CultureInfo` constructor throw.
			if (language != null)
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(language);
				System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
			}
			DbUser user = UserAction.Get(email);
			if (user == null)
			{
                // Exposes the header so a cross-origin client can tell an unknown email, reported
                // as "unknownuser", apart from other 400s.
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                HttpContext.Current.Response.AppendHeader("errorcode", "unknownuser");
                return BadRequest();
			}
            string link = "";
            // Active users get a ResetPassword link and inactive users get a setpassword link;
            // both carry the guid from `CreatePasswordReset`, appended straight to
            // `MVOHardcodedRootUrl`, which therefore has to end with a slash.
            if (user.Active)
            {
                link = ALTALIXSettings.MVOHardcodedRootUrl + "account/ResetPassword?guid=" + (new UserAction(user)).CreatePasswordReset();
            }
            else
            {
                link = ALTALIXSettings.MVOHardcodedRootUrl + "account/setpassword?guid=" + (new UserAction(user)).CreatePasswordReset();
            }
			MailAction.SendRetrievalEmail(user, link, Applications.MVO);
			return Ok();
		}

        [HttpPost]
        [AllowAnonymous]
        public IHttpActionResult ResetPasswordSecond(string password, System.Guid resetid, bool accepteula = false)
        {
            string email;
            try
            {
                // Returns the email of the user whose reset id matched, and that email then drives
                // the notification mail and the EULA acceptance.
                email = UserAction.ResetPassword(resetid, password);
                
                var settings = new List<UserSettings>();
                settings.Add(UserSettings.Password_updated);
                MailAction.SendUserSettingsChanged(LicenseBase.Db.Action.UserAction.Get(email), settings, Applications.MVO);
                if (accepteula)
                {
                    new UserAction(LicenseBase.Db.Action.UserAction.Get(email)).AcceptMVOEULA();
                }

            }
            catch (Exception ex)
            {
                // Any failure, including one from the mail or EULA step after `ResetPassword`
                // returned, gives 400; only `PasswordResetNotFound` adds the code "unknowid",
                // spelled exactly as clients receive it.
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                if (ex is UserAction.PasswordResetNotFound)
                    HttpContext.Current.Response.AppendHeader("errorcode", "unknowid");
                return BadRequest();
            }
            return Ok(email);
        }

		[HttpPost]
		[AllowAnonymous]
		public IHttpActionResult ActivateUser(System.Guid userid, string language = null)
		{
			if (language != null)
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(language);
				System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
			}
			new UserAction(userid).ActivateUser(true);
			return Ok();
		}

		[HttpPost]
		[AllowAnonymous]
		public IHttpActionResult AcceptMerge(System.Guid inviteid, string password)
		{
			try
			{
				// `MergeAction` loads the invite by id, and `MergeCustomers` checks the password;
				// only `InvalidPassword` gets the "wrongpassword" code, and every other failure is
				// a bare 400.
				var merger = new MergeAction(inviteid);
				merger.MergeCustomers(password);
			}
            catch (Exception ex)
            {
                if (ex is UserAction.InvalidPassword)
                {
                    HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");

                    HttpContext.Current.Response.AppendHeader("errorcode", "wrongpassword");
                    return BadRequest();
                }
                return BadRequest();
            }
			return Ok();
		}

		[HttpPost]
		[AllowAnonymous]
		public IHttpActionResult IsActive(System.Guid guid)
		{
			bool userstatus = UserAction.IsActive(guid);
			return Ok(userstatus);
		}
		[HttpGet]
		[AllowAnonymous]
		public IHttpActionResult GetMergeInfo(System.Guid id)
		{
			JSONMergeInformation inv;
			try
			{
				// Any failure while loading the merge invite, such as an unknown id, gives a bare
				// 400 with no body.
				inv = new MergeAction(id).GetMergeInfo();
			}
			catch(Exception ex)
			{
				return BadRequest();
			}

			return Ok(inv);

		}

        [HttpPost]
        public IHttpActionResult PayNowMVO(Int32 time = 5)
        {
            // Continues only when the lowercased public URL contains the staging host or
            // "localhost"; everywhere else the action returns 400 without changing anything.
            bool isstaging = ALTALIXSettings.GetPublicUrl().ToLower().Contains("http://test-server.example");
            bool islocalhost = ALTALIXSettings.GetPublicUrl().ToLower().Contains("localhost");
            if (!(isstaging | islocalhost))
                return BadRequest();

            CustomerAction ca = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);
            JSONLicense license = ca.GetMVOLicense();

            // With an MVO license, the payment date is reset through
            // `SetLicensePaymentDateNow(time)`; otherwise the demo license expires `time` minutes
            // from local now, so the default 5 makes it expire five minutes later.
            if (license != null)
            {
                LicenseAction la = new LicenseAction(license.Id);
                la.SetLicensePaymentDateNow(time);
            }
            else
            {
                license = ca.GetMVODemoLicense();
                new LicenseAction(license.Id).SetExpireDate(DateTime.Now.AddMinutes(time));
            }

            return Ok();
        }

        [HttpPost]
        public IHttpActionResult TestMVOMails(string email)
        {
                // Sends the MVO mail to whatever address the caller supplies.
                MailAction.SendMVOMail(email);
            return Ok();
        }

        [HttpPost]
        public IHttpActionResult SendResetPasswordEmailFromUserAdmin(Guid userid, bool sendtoself, bool mvo)
        {
            UserAction ua = new UserAction(userid);
            // The caller must be an admin and must belong to the same customer as the target user;
            // otherwise the action throws before any reset is created.
            if (UserLogin.CurrentUser.DbUser.Admin == false || ua.User.Customer_Id != UserLogin.CurrentUser.DbUser.Customer_Id)
                throw new UnauthorizedAccessException("Only admin");
            Guid id = ua.CreatePasswordReset();

            string url;
            // With `mvo` set, the MVO root and the MVO application are used; otherwise the site
            // root is used, with a leading-slash path, and the application is ALTALIX.
            if(mvo)
                url = ALTALIXSettings.MVOHardcodedRootUrl + "account/ResetPassword?guid=" + id.ToString();
            else
                url = Settings.GetSiteRoot() + "/account/ResetPassword?guid=" + id.ToString();
            MailAction.SendRetrievalEmail(ua.User, url, mvo ? Applications.MVO : Applications.ALTALIX);

            if (sendtoself)
            {
                // When `sendtoself` is set, the calling admin also receives the link in a mail
                // that names the target user.
                MailAction.SendRetrievalEmailOtherUser(UserLogin.CurrentUser.DbUser, ua.User.Name, url, mvo ? Applications.MVO : Applications.ALTALIX);
            }

            return Ok();
        }
       
        /// <summary>
        /// Repeats the staging-or-localhost test that `PayNowMVO` performs inline.
        /// </summary>
        public bool istest()
        {
            bool isstaging = ALTALIXSettings.GetPublicUrl().ToLower().Contains("http://test-server.example");
            bool islocalhost = ALTALIXSettings.GetPublicUrl().ToLower().Contains("localhost");
            return (isstaging | islocalhost);
        }

		[HttpPost]
		[AllowAnonymous]
		public IHttpActionResult ActivateCBAccount(string name, string email, string password, string purpose, Guid customerid, string returnurl, string language=null)
		{
			// `returnurl` is concatenated unchanged, so it has to end with a slash for the
			// activation path to be well formed.
			string link = returnurl + "account/Activate";
			try
			{
				new CustomerAction(customerid).ActivateCBPurchase(name, email, password, link, purpose, language);
			}
			catch (Exception ex)
			{
                // The header is exposed before the cause is known; the checks run in order, the
                // first matching exception type sets the code, and anything unmatched becomes
                // "unknown".
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");

				if (ex is UserAction.InvalidPassword)
				{
                    HttpContext.Current.Response.AppendHeader("errorcode", "wrongpassword");
				}
				else if (ex is MergeAction.UserIsNotAdmin)
				{
                    HttpContext.Current.Response.AppendHeader("errorcode", "notadmin");
				}
				else if (ex is MergeAction.NoInviteFromCurrentAccount)
				{
                    HttpContext.Current.Response.AppendHeader("errorcode", "haslicense");
				}
				else if (ex is CustomerAction.UnknownCustomer)
				{
                    HttpContext.Current.Response.AppendHeader("errorcode", "unknownid");
				}
				else if (ex is CustomerAction.AlreadyActive)
				{
                    HttpContext.Current.Response.AppendHeader("errorcode", "alreadyactive");
				}
				else
				{
                    HttpContext.Current.Response.AppendHeader("errorcode", "unknown");
				}

				return BadRequest();
			}
			return Ok();
		}

        [HttpPost]
        [AllowAnonymous]
        public IHttpActionResult CreateMVODemo(string Name, string Email, string Password, string purpose, string returnurl, string language = null)
        {

            try
            {
                
                string link = returnurl + "account/Activate";
                // Trimming happens before the call, so a null `Name`, `Email` or `Password` throws
                // here and lands in the catch as a 400.
                LicenseBase.JSON.JSONUserExtended license = LicenseAction.CreateDemo(Email.Trim(), Password.Trim(), Name.Trim(), link, Applications.MVODemo, true, purpose, language);
                // The EULA is accepted only after `CreateDemo` succeeds, and the user id it
                // returns is used for that step.
                new LicenseBase.Db.Action.UserAction(license.UserId).AcceptMVOEULA();
            }
            catch (Exception ex)
            {
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");

                if (ex is LicenseAction.AlreadyHasLicenseForApp)
                {
                    HttpContext.Current.Response.AppendHeader("errorcode", "haslicense");
                }
                else if (ex is LicenseAction.UserAlreadyExists)
                {
                    HttpContext.Current.Response.AppendHeader("errorcode", "userexists");
                }
				else if (ex is ExternalLoginAction.ExternalLoginAlreadyUsed)
                {
					HttpContext.Current.Response.AppendHeader("errorcode", "externalloginused");
                }
                // Unlike the other anonymous actions, this one returns the exception message as
                // the body, and exceptions that are not matched get no "errorcode" header.
                return BadRequest(ex.Message);
            }
            return Ok();
        }
    }
}
