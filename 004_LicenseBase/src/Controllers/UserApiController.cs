/*
 * Web API actions for user accounts: listing, creating, updating and deleting users, invitations,
 * per-user settings, EULA acceptance and an anonymous capability lookup. Most actions wrap one
 * call to UserAction, CustomerAction, MergeAction or MailAction. Each call is keyed either by the
 * signed-in caller from UserLogin.CurrentUser or by an id taken from the request. Known exception
 * types become BadRequest with a specific message. Several actions also add an 'errorcode' header
 * and list it in Access-Control-Expose-Headers so cross-origin scripts can read it. Unexpected
 * exceptions are usually reported to Elmah before a generic unknown-error message is returned
 * instead of the exception text.
 */
using LicenseBase.Db.Action;
using OnlineBase.Models;
using OnlineBase.Resources.Language;
using LicenseBase.Security;
using System;
using System.Collections.Generic;
using System.Web;
using System.Net.Http;
using System.Web.Http;

namespace LicenseBase.Controllers {
    public class UserApiController : BaseApiController {

        /// <summary>
        /// Returns the users with access under the caller's customer. Any failure is reported to
        /// Elmah and answered with the generic message.
        /// </summary>
        [HttpGet]
        [OverrideAuthorization]
        [Authorize]
        public IHttpActionResult GetUsers() {
            try {
                var users = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetUsersWithAccess();
                return this.Ok(users);
            }
            catch (Exception ex) {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// Lists associates of the user given by the inherited UserId property, with the same
        /// report-and-generic-error handling as GetUsers.
        /// </summary>
        [HttpGet]
        [OverrideAuthorization]
        [Authorize]
        public IHttpActionResult GetAssociates() {
            try {
                var associates = new UserAction(UserId).GetAssociates();

                return Ok(associates);
            }
            catch (Exception ex) {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// Creates a user through the admin-page path and returns the created JSON user, passing
        /// language and the mvo flag straight through.
        /// </summary>
        [HttpPost]
        [Authorize]
        public IHttpActionResult Create(LicenseBase.JSON.JSONUserExtended user, string language = null, bool mvo = false) {
            LicenseBase.JSON.JSONUserExtended userCreated = null;
            try {
                userCreated = LicenseBase.Db.Action.UserAction.CreateUserFromAdminPage(user, language, mvo);
            } catch (Exception ex) {
                // An email clash is classified for the client through the errorcode header. If
                // EmailAddressExists then reports false, control falls out of this branch to Elmah
                // reporting and the generic error.
                if (ex is LicenseBase.Db.Action.UserAction.EmailUsedByOtherUser) {
                    System.Web.HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                    bool exists = LicenseBase.Db.Action.UserAction.EmailAddressExists(user.Email);
                    if (exists) {
                        bool isAdmin = LicenseBase.Db.Action.UserAction.Get(user.Email).Admin;
                        bool sameCustomer = LicenseBase.Db.Action.UserAction.UserBelongToSameCustomer(user.Email);
                        // The same-customer check comes before the admin check, so an admin
                        // already on the same customer still gets 'userexists_samecustomer' and
                        // the Email_Already_Exists message.
                        if (sameCustomer) {
                            System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "userexists_samecustomer");
                            return BadRequest(ErrorMessages.Email_Already_Exists);
                        }
                        if (isAdmin)
                            System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "userexists_admin");
                        else
                            System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "userexists");

                        return BadRequest(ErrorMessages.User_on_other_customer_not_admin);
                    }
                }
                else if (ex is LicenseBase.Db.Action.UserAction.Noavailablelicenses) {
                    // A license shortage returns the exception's own message and is not reported
                    // to Elmah.
                    return BadRequest(ex.Message);
                }
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
            return Ok(userCreated);
        }

        /// <summary>
        /// Stores a setting for the signed-in user. Failures are not turned into BadRequest; they
        /// are rethrown with the type and value in the message and the original as inner exception.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SetSetting(Models.StringContainer value, Db.Model.SettingsType type) {
            try {
                var me = new UserAction(UserLogin.CurrentUser.Id);
                me.SetSetting(type, value.Value);
                return Ok("ok");
            }
            catch (Exception ex) {
                throw new Exception("SetProperty error: Type=" + type + ", value=" + value.Value, ex);
            }
        }

        /// <summary>
        /// Removes the setting of the given type from the user identified by userid, and answers
        /// 'ok' whenever DeleteSetting returns without throwing.
        /// </summary>
        [HttpDelete]
        public IHttpActionResult DeleteProperty(Guid userid, Db.Model.SettingsType type) {
            new UserAction(userid).DeleteSetting(type);
            return Ok("ok");
        }

        /// <summary>
        /// Starts an invitation from the caller to an existing user found by email for the given
        /// application. An unknown email is rejected with errorcode 'unknownuser' before
        /// MergeAction is called.
        /// </summary>
        [HttpGet]
        [Authorize]
        [OverrideAuthorization]
        public IHttpActionResult CustomerInviteFirst(string email, Applications app = Applications.LicensePortal) {
            var user = UserAction.Get(email);
            if(user == null) {
                System.Web.HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "unknownuser");
                return BadRequest(ErrorMessages.Invalid_email);
            }
            try {
                var res = MergeAction.CreateInviteFirstCall(UserLogin.CurrentUser.DbUser.Id, user.Id, app);

                return Ok(res);
            } catch (Exception ex) {
                // Each of the four known MergeAction failures gets its own errorcode and returns
                // its own message. Any other exception gets the expose header but no errorcode,
                // the generic message, and no Elmah report.
                System.Web.HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                if(ex is LicenseBase.Db.Action.MergeAction.UserAlreadyOnSameCustomer) {
                    System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "samecustomer");
                } else if (ex is LicenseBase.Db.Action.MergeAction.UserIsNotAdmin) {
                    System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "notadmin");
                } else if (ex is LicenseBase.Db.Action.MergeAction.LicenseExpired) {
                    System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "licenseexpired");
                } else if (ex is LicenseBase.Db.Action.MergeAction.NoInviteFromCurrentAccount) {
                    System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "noinvite");
                }
                if(ex is LicenseBase.Db.Action.MergeAction.UserAlreadyOnSameCustomer || ex is LicenseBase.Db.Action.MergeAction.UserIsNotAdmin || ex is LicenseBase.Db.Action.MergeAction.LicenseExpired || ex is LicenseBase.Db.Action.MergeAction.NoInviteFromCurrentAccount)
                    return BadRequest(ex.Message);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// Only an admin may delete, and only a user with the same Customer_Id as the caller;
        /// otherwise Unauthorized is returned before anything changes.
        /// </summary>
        [HttpGet]
        [Authorize]
        [OverrideAuthorization]
        public IHttpActionResult Delete(Guid userid, bool mvo = false) {
            try {
                var a = new UserAction(userid);
                var caller = UserLogin.CurrentUser.DbUser;
                if (!caller.Admin || a.User.Customer_Id != caller.Customer_Id) {
                    return Unauthorized();
                }
                // The delete happens before the notification, so a mail failure reaches the catch
                // after the user is already gone. Users without an email skip the mail, and mvo
                // selects MindViewOnline instead of LicensePortal as the application.
                a.Delete(false);
                if(a.User.Email != null) {
                    MailAction.SendUserDeletedNotification(a.User.Email, a.User.Name, new CustomerAction(a.User.Customer_Id).Customer.Name, a.User.Language, mvo ? Applications.MindViewOnline : Applications.LicensePortal);
                }
                return Ok("ok");
            }
            catch (Exception ex) {
                // A delete blocked by open files is recognized only by the exact message text 'The
                // file is open'; any other wording falls through to the generic error.
                if (ex.Message == "The file is open") {
                    return BadRequest(ErrorMessages.CannotDeleteUserBecauseOfOpenFiles);
                }
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }


        /// <summary>
        /// Disables the signed-in account instead of deleting it, with the password checked inside
        /// DisableUser. Errors are reported only through the errorcode header on an empty
        /// BadRequest.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteMe(string password = null, bool frommvo = false) {
            var id = UserLogin.CurrentUser.Id;

            try {
                new UserAction(id).DisableUser(password, false);
            } catch (UserAction.InvalidPassword) {
                System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "badpassword");
                return BadRequest();
            } catch (Exception) {
                System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "unknown");
                return BadRequest();
            }

            return Ok();
        }

        [HttpPost]
        [OverrideAuthorization]
        public IHttpActionResult CreateAccountFromMW(string email, string name, string password, Guid key,string language) {
            // A missing language is stored as an empty string.
            if (language == null)
                language = "";
            // Requests are accepted only when key equals this fixed GUID; anything else gets
            // 'Wrong key' before any lookup.
            if (!key.Equals(new Guid("11111111-2222-3333-4444-555555555555"))) {
                return BadRequest("Wrong key");
            }
            var currentUser = UserAction.Get(email);

            // For an existing email, only the password is checked through LoginUser; a successful
            // login answers 'UserExist' and a throwing login returns its message.
            if (currentUser != null) {
                try {
                    var d = UserAction.LoginUser(email, password, false);
                    if (d != null)
                        return Ok("UserExist");
                }catch(Exception ex) {
                    return BadRequest(ex.Message);
                }
            } else {
                // An email already used as an external login throws instead of returning
                // BadRequest.
                bool isWrongEmail = LicenseBase.Db.LicenseContext.Current.IsEmailUsedAsExternalLogin(email);
                if (isWrongEmail) {
                    throw new Exception("Email used as external login");
                }
                // The customer is created first so the user can be attached to it. If user
                // creation or the activation mail fails, that customer is deleted again and the
                // exception message is returned.
                Guid customerid = CustomerAction.CreateCustomer("MWCustomer").Id;    
                try {
                    var user = UserAction.CreateUser(email, password, email, true, customerid, true, false, language);
                    // The PublicMapsBaseUrl setting is followed directly by 'activate/index?id='
                    // and the new user id, so the setting must end with its own slash.
                    var url = OnlineBase.Settings.GetSetting("PublicMapsBaseUrl") + "activate/index?id=" + user.UserId;
                    MailAction.SendActivationAfterDemoIsCreated(email, url, Applications.MVOTools);
                } catch (Exception ex) {
                    new CustomerAction(customerid).Delete();
                    return BadRequest(ex.Message);
                }
            }

            return Ok("UserCreated");
        }
        

        /// <summary>
        /// Sets the thread culture and UI culture before inviting so texts built during
        /// CreateInviteGuid use that language. An invalid culture name throws here, outside the try
        /// block.
        /// </summary>
        [HttpGet]
        public IHttpActionResult InviteUser(string email, string message, string language = null, Applications app = Applications.LicensePortal) {
            if (language != null) {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(language);
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            }
            Guid inviter = UserLogin.CurrentUser.DbUser.Id;

            try {
                MergeAction.CreateInviteGuid(email, inviter, message, app);
            }catch(Exception ex) {
                // Only these three MergeAction failures expose their message; any other exception
                // gets the generic text without an Elmah report.
                if (ex is LicenseBase.Db.Action.MergeAction.UserDoesNotExist || ex is LicenseBase.Db.Action.MergeAction.UserIsNotAdmin || ex is LicenseBase.Db.Action.MergeAction.NoInviteFromCurrentAccount)
                    return BadRequest(ex.Message);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
            return Ok("ok");
        }

        /// <summary>
        /// Saves the caller's language preference, storing null as an empty string.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SetDBLanguage(string language) {
            if (language == null)
                language = "";
            new UserAction(UserLogin.CurrentUser.DbUser).SetLanguage(language);
            return Ok("ok");
        }



        /// <summary>
        /// Sends every mail through MailAction.SendAllMails to the given address and returns the
        /// plain string 'Success' rather than an action result.
        /// </summary>
        [HttpGet]
        public string TestMails(string email) {

            MailAction.SendAllMails(email);

            return "Success";
        }

        /// <summary>
        /// Updates any user by the UserId in the body and returns that user with access data. An
        /// email clash picks its message from UserBelongToSameCustomer, but no errorcode header is
        /// set, unlike UpdateMVO.
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin]
        public IHttpActionResult Update(LicenseBase.JSON.JSONUserExtended user) {
            try {
                var a = new UserAction(user.UserId);
                a.Update(user,false,false, false);
                return Ok(a.GetJsonUserWithAccess());
            }catch(Exception ex) {
                if(ex is UserAction.Noavailablelicenses) {
                    return BadRequest(ErrorMessages.No_available_licenses);
                } else if(ex is UserAction.EmailUsedByOtherUser) {
                    bool sameCustomer = UserAction.UserBelongToSameCustomer(user.Email);
                    if(sameCustomer) {
                        return BadRequest(ErrorMessages.Email_Already_Exists);
                    }
                    return BadRequest(ErrorMessages.User_on_other_customer_not_admin);
                }
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }


        /// <summary>
        /// Records acceptance of the SWS EULA for the signed-in user; AcceptMVOEULA below does the
        /// same through AcceptMVOEULA.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AcceptSWSEULA() {
            var me = new UserAction(UserLogin.CurrentUser.DbUser);
            me.AcceptSWSEULA();
            return Ok("ok");
        }

        [HttpPost]
        public IHttpActionResult AcceptMVOEULA() {
            var me = new UserAction(UserLogin.CurrentUser.DbUser);
            me.AcceptMVOEULA();
            return Ok("ok");
        }

        /// <summary>
        /// Uses the same Update call as Update but with the second flag set to true. The result is
        /// marked IsMe when the edited user is the caller.
        /// </summary>
        [HttpPost]
        [Authorize]
        public IHttpActionResult UpdateMVO(LicenseBase.JSON.JSONUserExtended user) {
            try {
                var a = new UserAction(user.UserId);
                a.Update(user, false, true, false);
                var theUser = a.GetJsonUserWithAccess();
                theUser.IsMe = UserLogin.CurrentUser.DbUser.Id == user.UserId;
                return Ok(theUser);
            }
            catch (Exception ex) {
                // The no-licenses case sets 'nolicenses' but still returns the generic message.
                // Only exceptions other than the two known ones are reported to Elmah.
                System.Web.HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                if (ex is UserAction.Noavailablelicenses) {
                    System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "nolicenses");
                }
                else if (ex is UserAction.EmailUsedByOtherUser) {
                    bool sameCustomer = UserAction.UserBelongToSameCustomer(user.Email);
                    if (sameCustomer) {
                        System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "userexists_samecustomer");
                        return BadRequest(ErrorMessages.Email_Already_Exists);
                    }
                    System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "userexists");
                    return BadRequest(ErrorMessages.User_on_other_customer_not_admin);
                }
                else {
                    Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                }
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPost]
        public IHttpActionResult BulkDeleteUsers(List<Guid> userids) {
            // Only admins pass. The ids are handed to the caller's own customer, and whatever
            // BulkDeleteUsers returns is sent back unchanged.
            if (!UserLogin.CurrentUser.DbUser.Admin) {
                return Unauthorized();
            }
            var response = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).BulkDeleteUsers(userids);
            return Ok(response);
        }

        /// <summary>
        /// The errors collected by BulkCreateUsers come back with status OK, so partial failures do
        /// not become BadRequest.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BulkAddUsers(List<LicenseBase.JSON.JSONUserExtended> users, bool sendmail, string language) {
            var errors = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).BulkCreateUsers(users, sendmail, language);
            return Ok(errors);
        }


        /// <summary>
        /// Serializes the caller's data to JSON, encodes it as UTF-8 and then Base64, so the client
        /// must decode before parsing. For example, the JSON {} becomes 'e30='.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetMVOUserData() {
            var userAction = new UserAction(UserLogin.CurrentUser.DbUser);
            var mvouserdata = userAction.GetMVOUserData();
            var returnObj = Newtonsoft.Json.JsonConvert.SerializeObject(mvouserdata);
            var returnObjBytes = System.Text.Encoding.UTF8.GetBytes(returnObj);
            var returnObjStr = Convert.ToBase64String(returnObjBytes);
            return Ok(returnObjStr);
        }


        /// <summary>
        /// Updates the signed-in user's own record and returns the refreshed extended JSON. A wrong
        /// password returns its message; any other error is reported and answered generically.
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateSelf(LicenseBase.JSON.JSONUserExtended user, bool skipcheck = false) {
            try {
                var userAction = new UserAction(UserLogin.CurrentUser.Id);
                userAction.UpdateSelf(user);
                return Ok(userAction.GetJsonUserExtended());
            }catch(Exception ex) {
                if(ex is UserAction.InvalidPassword) {
                    return BadRequest(ex.Message);
                }
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPost]
        public IHttpActionResult GetOwnInfo() {
            try {
                return Ok((new UserAction(UserId).GetJsonUserExtended()));
            } catch (Exception ex) {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// Anonymous lookup that returns flags as the strings '1' or '0' together with settings
        /// values. An unknown email is not an error and simply yields hasreadwriteaccess '0'. A
        /// missing email, or any of three access-denied exceptions, becomes HttpException 402,
        /// numbered 0 to 3 to show which check failed.
        /// </summary>
        [AllowAnonymous]
        public IHttpActionResult GetUserInfo(string email) {
            if (String.IsNullOrEmpty(email)) {
                throw new HttpException(402, "Access denied (0)");
            }

            try {
                bool hasReadWriteAccess = false;
                var user = UserAction.GetUserByEmail(email);

                if(user != null) {
                    hasReadWriteAccess = new UserAction(user).HasReadWriteAccess();
                }

                var returnObj = new Dictionary<string, string>();
                returnObj.Add("localinstallation", OnlineBase.Settings.IsLocalInstallation() ? "1" : "0");
                returnObj.Add("hasreadwriteaccess", (hasReadWriteAccess ? "1" : "0"));
                // canpublish is '1' for every caller, whatever the email.
                returnObj.Add("canpublish", "1");
                returnObj.Add("publicmapsurl", SWSettings.PublicMapsUrl);
                returnObj.Add("specificpublicmapsurl", SWSettings.SpecificPublicMapUrl);
                returnObj.Add("maxuploadsize", SWSettings.GetMaxUploadSize().ToString());

                return Ok(returnObj);
            } catch (LicenseBase.Db.Action.LicenseAction.AccessDenied ex) {
                throw new HttpException(402, "Access denied (1)", ex);
            } catch (LicenseBase.Db.Action.UserAction.AccessDenied ex) {
                throw new HttpException(402, "Access denied (2)", ex);
            } catch (OnlineBase.AuthException ex) {
                throw new HttpException(402, "Access denied (3)", ex);
            }
        }
    }
}
