using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using ALTALIXBase;
using DapperExtensions;
using LicenseBase.Db.LazyLoad;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using OnlineBase;
using OnlineBase.Converter;
using OnlineBase.Models;

namespace LicenseBase.Db.Action
{
    /// <summary>
    /// Users: creation, update, licences, settings, password reset and deletion. Work goes through
    /// LicenseContext, the other actions and MailAction.
    /// </summary>
    public class UserAction
    {
        public class InvalidPassword : BaseException
        {
            public InvalidPassword() : base("Invalid_password") { }
        }

        public class Noavailablelicenses : BaseException
        {
            public Noavailablelicenses() : base("No_available_licenses") { }
        }

        public class EmailUsedByOtherUser : BaseException
        {
            public EmailUsedByOtherUser() : base("Email_Already_Exists") { }
        }

        public class AccessDenied : BaseException
        {
            public AccessDenied() : base("Access_Denied") { }
        }

        public class PasswordResetNotFound : BaseException
        {
            public PasswordResetNotFound() : base("Passwordreset_not_found") { }
        }

        /// <summary>
        /// Storage lives in another assembly: it subscribes here to enable a user's disabled files.
        /// </summary>
        public static event Action<Guid> OnEnableFiles;

        /// <summary>
        /// Storage subscribes here to delete a user's files, folders, shares and group memberships before
        /// the user goes; it throws, and so keeps the user, while one of the files is open.
        /// </summary>
        public static event Action<Guid> OnDelete;

        private readonly Guid _id;
        private DbUser _user;

        public UserAction(Guid id)
        {
            _id = id;
        }

        public UserAction(DbUser user)
        {
            _user = user;
            _id = user.Id;
        }

        public Guid Id => _id;

        /// <summary>
        /// Loaded on first access; null when no user has the id.
        /// </summary>
        public DbUser User
        {
            get
            {
                if (_user == null)
                    _user = Get(_id);
                return _user;
            }
        }

        #region static

        public static DbUser Get(Guid id)
        {
            return LicenseContext.Current.GetUserById(id);
        }

        public static DbUser Get(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;
            return LicenseContext.Current.GetUserByEmail(email.Trim().ToLower());
        }

        public static DbUser GetUserByEmail(string email)
        {
            return Get(email);
        }

        public static DbUser GetUserByExternalId(string externalId)
        {
            return LicenseContext.Current.GetUserByExternalId(externalId);
        }

        public static IEnumerable<DbUser> GetDisabledUsers(int days)
        {
            return LicenseContext.Current.GetDisabledUsers(days);
        }

        public static bool IsActive(Guid userid)
        {
            var user = Get(userid);
            return user != null && user.Active;
        }

        public static bool EmailAddressExists(string email)
        {
            return Get(email) != null;
        }

        /// <summary>
        /// True when the user with this email belongs to the logged-in user's customer.
        /// </summary>
        public static bool UserBelongToSameCustomer(string email)
        {
            var user = Get(email);
            return user != null && UserLogin.CurrentUser != null && user.Customer_Id == UserLogin.CurrentUser.DbUser.Customer_Id;
        }

        /// <summary>
        /// Throws FormatException unless the text is a plain email address.
        /// </summary>
        public static void CheckEmail(string email)
        {
            if (email == null || new MailAddress(email).Address != email.Trim())
                throw new FormatException(email + " is not a valid email address");
        }

        /// <summary>
        /// CheckEmail, and EmailUsedByOtherUser when a user already has the address.
        /// </summary>
        private static void CheckNewEmail(string email)
        {
            CheckEmail(email);
            if (Get(email) != null)
                throw new EmailUsedByOtherUser();
        }

        /// <summary>
        /// The user when the password is right; throws AccessDenied on a wrong password or an
        /// inactive user. With registerlogin the attempt is counted as a success or failure.
        /// </summary>
        public static DbUser LoginUser(string email, string password, bool registerlogin)
        {
            var user = UserLogin.GetUserAndValidatePassword(email, password);
            if (user == null || !user.Active)
            {
                if (registerlogin)
                    UserLogin.UserFailedLogin(email);
                throw new AccessDenied();
            }
            if (registerlogin)
                UserLogin.UserSuccessLogin(email, user);
            return user;
        }

        /// <summary>
        /// Creates a user on the customer (the logged-in user's customer when null), lower-casing the
        /// email, with a seat on each AutoAssign licence of the customer.
        /// </summary>
        public static JSONUserExtended CreateUser(string email, string password, string name, bool active, Guid? customerId, bool admin, bool forcePassword, string language)
        {
            CheckNewEmail(email);
            if (string.IsNullOrEmpty(password))
                throw new InvalidPassword();
            var user = new DbUser
            {
                Email = email.Trim().ToLower(),
                Password = UserLogin.HashPassword(password),
                Name = name,
                Active = active,
                Customer_Id = customerId ?? UserLogin.CurrentUser.DbUser.Customer_Id,
                Admin = admin,
                ForcePassword = forcePassword,
                Language = language
            };
            Insert(user, true);
            return new UserAction(user).GetJsonUserExtended();
        }

        /// <summary>
        /// An admin adds a user to their own customer. The user is inactive until a password is set
        /// through the mailed link, and gets the licence the posted access flag asks for.
        /// </summary>
        public static JSONUserExtended CreateUserFromAdminPage(JSONUserExtended juser, string language, bool mvo)
        {
            var me = UserLogin.CurrentUser.DbUser;
            if (!me.Admin)
                throw new AccessDenied();
            var created = CreateUser(juser.Email, Guid.NewGuid().ToString(), juser.Name, false, me.Customer_Id, juser.Admin, true, language);
            var ua = new UserAction(created.UserId);
            if (mvo ? juser.HasMVOAccess : juser.HasALTALIXAccess)
                ua.AddLicense(ua.GetCustomerLicenseId(mvo));
            string url = mvo
                ? ALTALIXSettings.MVOHardcodedRootUrl + "account/setpassword?guid=" + ua.CreatePasswordReset()
                : Settings.GetSiteRoot() + "/account/ResetPassword?guid=" + ua.CreatePasswordReset();
            MailAction.SendWelcomeToCustomerEmail(ua.User, new CustomerAction(me.Customer_Id).Customer.Name, url, mvo ? Applications.MVO : Applications.ALTALIX);
            return ua.GetJsonUserExtended();
        }

        /// <summary>
        /// A user known by the school sign-in's external id; active, with a random password.
        /// </summary>
        public static DbUser CreateSSOUser(string externalId, string email, string name, bool admin, Guid customerId, string language)
        {
            var user = new DbUser
            {
                ExternalId = externalId,
                Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLower(),
                Password = UserLogin.HashPassword(Guid.NewGuid().ToString()),
                Name = name,
                Active = true,
                Customer_Id = customerId,
                Admin = admin,
                Language = language
            };
            Insert(user, false);
            return user;
        }

        public static DbUser CreateMVUser(string externalId, string name, bool admin, Guid customerId, string language)
        {
            return CreateSSOUser(externalId, null, name, admin, customerId, language);
        }

        /// <summary>
        /// The user with this email; an unknown email gets a new inactive account on a customer of
        /// its own, and a mail with the shared item and a link to set the password.
        /// </summary>
        public static DbUser GetUserByEmailForSharing(string email, string url, string itemname, bool isfile, bool mvo, string language, Guid itemid)
        {
            var user = Get(email);
            if (user != null)
                return user;
            var customerid = CustomerAction.CreateCustomer(email.Trim().ToLower()).Id;
            var ua = new UserAction(CreateUser(email, Guid.NewGuid().ToString(), email, false, customerid, true, true, language).UserId);
            var reset = ua.CreatePasswordReset();
            string seturl = mvo
                ? ALTALIXSettings.MVOHardcodedRootUrl + (isfile ? "map/" + itemid + "?guid=" : "account/SetPassword?guid=") + reset
                : Settings.GetSiteRoot() + "/account/ResetPassword?guid=" + reset;
            var sharer = UserLogin.CurrentUser.DbUser;
            var app = mvo ? Applications.MVO : Applications.ALTALIX;
            if (isfile)
                MailAction.SendCollaboratorFileNewAccount(ua.User.Email, url, seturl, itemname, sharer, app);
            else
                MailAction.SendCollaboratorFolderNewAccount(ua.User.Email, url, seturl, itemname, sharer, app);
            return ua.User;
        }

        /// <summary>
        /// Sets the password of the user whose reset id this is, activates the user and spends the
        /// id. Returns the user's email.
        /// </summary>
        public static string ResetPassword(Guid resetid, string password)
        {
            var reset = LicenseContext.Current.GetFailedLoginAttemptFromTempGuid(resetid);
            var user = reset == null ? null : Get(reset.Email);
            if (user == null)
                throw new PasswordResetNotFound();
            if (string.IsNullOrEmpty(password))
                throw new InvalidPassword();
            user.Password = UserLogin.HashPassword(password);
            user.Active = true;
            user.ForcePassword = false;
            LicenseContext.Current.Connection.Update(user);
            LicenseContext.Current.DeleteFailedLoginAttempt(reset.Email);
            return user.Email;
        }

        /// <summary>
        /// Inserts the user; with autoassign the user takes a seat on each active, unexpired
        /// AutoAssign licence of the customer, and Noavailablelicenses is thrown before the insert
        /// when one of them is full.
        /// </summary>
        private static void Insert(DbUser user, bool autoassign)
        {
            var licenses = !autoassign ? new List<License>() : LicenseContext.Current.GetLicenseByCustomerid(user.Customer_Id)
                .Where(l => l.AutoAssign && l.Active && (l.ExpireDate == null || l.ExpireDate > DateTime.Now)).ToList();
            if (licenses.Any(l => new LicenseAction(l).GetUserCount() >= l.Count))
                throw new Noavailablelicenses();
            LicenseContext.Current.Connection.Insert(user);
            foreach (var license in licenses)
                new LicenseAction(license).AssignUserToLicense(user.Id);
        }

        #endregion

        #region JSON

        public JSONUser GetJsonUser()
        {
            return (JSONUser)JsonConverterFactory.Instance.Convert(User);
        }

        public JSONUserExtended GetJsonUserExtended()
        {
            return (JSONUserExtended)JsonConverterFactory.Instance.Convert(new UserLazyLoaded(User));
        }

        public JSONUserWithAccess GetJsonUserWithAccess()
        {
            return (JSONUserWithAccess)JsonConverterFactory.Instance.Convert(LicenseContext.Current.GetUserWithAccessById(Id));
        }

        public List<JSONSimpleUser> GetAssociates()
        {
            return LicenseContext.Current.GetAssociates(User.Customer_Id, Id)
                .Select(u => (JSONSimpleUser)JsonConverterFactory.Instance.Convert(u)).ToList();
        }

        /// <summary>
        /// The user, their settings and licences, for the MVO client.
        /// </summary>
        public object GetMVOUserData()
        {
            return new
            {
                User = GetJsonUserExtended(),
                Settings = LicenseContext.Current.GetUserSettings(Id).ToList(),
                Licenses = LicenseAction.GetUserLicenses(Id)
            };
        }

        #endregion

        #region update

        /// <summary>
        /// Writes name, email, admin and the licence the access flag of the app (MVO or ALTALIX) asks
        /// for. Unless skipsecurity, only the user or an admin of the customer may do it.
        /// </summary>
        public void Update(JSONUserExtended juser, bool skipsecurity, bool mvo, bool sendmail)
        {
            if (!skipsecurity)
                CheckWriteAccess();
            var user = User;
            var changes = new List<UserSettings>();
            if (juser.Email != null && juser.Email.Trim().ToLower() != user.Email)
            {
                CheckNewEmail(juser.Email);
                user.Email = juser.Email.Trim().ToLower();
                changes.Add(UserSettings.Email);
            }
            if (juser.Name != null)
                user.Name = juser.Name;
            if (juser.Admin != user.Admin)
                changes.Add(juser.Admin ? UserSettings.Admin_rights_added : UserSettings.Admin_rights_removed);
            user.Admin = juser.Admin;
            LicenseContext.Current.Connection.Update(user);

            bool want = mvo ? juser.HasMVOAccess : juser.HasALTALIXAccess;
            bool has = mvo ? HasAccessToMVO() : HasAccessToSW();
            if (want && !has)
                AddLicense(GetCustomerLicenseId(mvo));
            else if (!want && has)
                RemoveUserLicense(GetCustomerLicenseId(mvo));

            if (sendmail && changes.Count > 0)
                MailAction.SendUserSettingsChanged(user, changes, mvo ? Applications.MVO : Applications.ALTALIX);
        }

        /// <summary>
        /// The user changes their own name, email and language.
        /// </summary>
        public void UpdateSelf(JSONUserExtended juser)
        {
            if (UserLogin.CurrentUser == null || UserLogin.CurrentUser.Id != Id)
                throw new AccessDenied();
            var user = User;
            if (juser.Email != null && juser.Email.Trim().ToLower() != user.Email)
            {
                CheckNewEmail(juser.Email);
                user.Email = juser.Email.Trim().ToLower();
            }
            if (juser.Name != null)
                user.Name = juser.Name;
            LicenseContext.Current.Connection.Update(user);
        }

        private void CheckWriteAccess()
        {
            var me = UserLogin.CurrentUser;
            if (me == null)
                throw new AccessDenied();
            if (me.Id != Id && !(me.DbUser.Admin && me.DbUser.Customer_Id == User.Customer_Id))
                throw new AccessDenied();
        }

        public void SetLanguage(string language)
        {
            User.Language = language;
            LicenseContext.Current.Connection.Update(User);
        }

        public void ActivateUser(bool active)
        {
            User.Active = active;
            LicenseContext.Current.Connection.Update(User);
        }

        public void AcceptSWSEULA()
        {
            User.AcceptedSWSEULA = true;
            LicenseContext.Current.Connection.Update(User);
        }

        public void AcceptMVOEULA()
        {
            SetSetting(SettingsType.AcceptedMVOEula, "1");
        }

        public bool HasAcceptedMVOEULA()
        {
            return PropertyAction<MultiPropertyType>.GetSettingBoolean(Id, SettingsType.AcceptedMVOEula, MultiPropertyAction.Max);
        }

        public void SetSetting(SettingsType type, string value)
        {
            LicenseContext.Current.UpdateUserSetting(Id, type, value);
        }

        public void DeleteSetting(SettingsType type)
        {
            LicenseContext.Current.DeleteUserSetting(Id, type);
        }

        public void MoveUser(Guid customerid)
        {
            User.Customer_Id = customerid;
            LicenseContext.Current.Connection.Update(User);
        }

        public void DeleteAllInviteToCustomer()
        {
            LicenseContext.Current.DeleteAllUsersInvites(Id);
        }

        /// <summary>
        /// Lets storage enable the user's files again (OnEnableFiles).
        /// </summary>
        public void EnableFiles()
        {
            OnEnableFiles?.Invoke(Id);
        }

        /// <summary>
        /// The user's storage (OnDelete), then the user and their licence seats, invites and external
        /// logins are removed; with sendmail the user is told.
        /// </summary>
        public void Delete(bool sendmail)
        {
            var user = User;
            OnDelete?.Invoke(Id);
            LicenseContext.Current.DeleteUserLicenses(Id);
            LicenseContext.Current.DeleteAllUsersInvites(Id);
            foreach (var login in LicenseContext.Current.GetExternalLoginsByUser(Id))
                ExternalLoginAction.DeleteExternalLogin(login);
            LicenseContext.Current.Connection.Delete(user);
            if (sendmail && user.Email != null)
                MailAction.SendUserDeleted(user);
        }

        /// <summary>
        /// The user deletes their own account: it is disabled and its seats freed; deleted later
        /// by the DeleteDisabledUsers job. A given password must be right.
        /// </summary>
        public void DisableUser(string password, bool sendmail)
        {
            var user = User;
            if (password != null && !UserLogin.VerifyPassword(password, user.Password))
                throw new InvalidPassword();
            user.DisableDate = DateTime.Now;
            LicenseContext.Current.Connection.Update(user);
            LicenseContext.Current.DeleteUserLicenses(Id);
            if (sendmail && user.Email != null)
                MailAction.SendUserDeleted(user);
        }

        #endregion

        #region password reset

        /// <summary>
        /// A new one-time reset id for the user (kept as RetrievalGuid on the user's
        /// FailedLoginAttempts row).
        /// </summary>
        public Guid CreatePasswordReset()
        {
            var attempt = LicenseContext.Current.GetFailedLoginAttemptByEmail(User.Email);
            var guid = Guid.NewGuid();
            if (attempt == null)
            {
                attempt = new FailedLoginAttempt { Id = Guid.NewGuid(), Email = User.Email, Count = 0, LastFailed = DateTime.UtcNow, RetrievalGuid = guid };
                LicenseContext.Current.Connection.Insert(attempt);
            }
            else
            {
                attempt.RetrievalGuid = guid;
                LicenseContext.Current.Connection.Update(attempt);
            }
            return guid;
        }

        /// <summary>
        /// The pending reset id, or a new one when there is none.
        /// </summary>
        public Guid? GetPasswordResetId()
        {
            var attempt = LicenseContext.Current.GetFailedLoginAttemptByEmail(User.Email);
            if (attempt != null && attempt.RetrievalGuid != null)
                return attempt.RetrievalGuid;
            return CreatePasswordReset();
        }

        #endregion

        #region licences and access

        public bool HasAccessToSW()
        {
            return LicenseContext.Current.HasAccessToApplication(Id, MultiPropertyType.SharedWorkspace) > 0;
        }

        public bool HasAccessToMVO()
        {
            return LicenseContext.Current.HasAccessToApplication(Id, MultiPropertyType.MindViewOnline) > 0;
        }

        public bool HasReadWriteAccess()
        {
            return HasAccessToSW() || HasAccessToMVO();
        }

        public bool HasLicense(Applications app)
        {
            return LicenseContext.Current.UserHasApp(Id, (int)app) > 0;
        }

        public bool IsBanned()
        {
            return LicenseContext.Current.GetUserBan(Id) != null;
        }

        public int GetSpace()
        {
            return PropertyAction<MultiPropertyType>.GetPropertyInt(Id, MultiPropertyType.StorageSpace, MultiPropertyAction.Sum);
        }

        public int GetMaxFileCount()
        {
            return PropertyAction<MultiPropertyType>.GetPropertyInt(Id, MultiPropertyType.MaxFileCount, MultiPropertyAction.Sum);
        }

        public JSONLicense GetALTALIXDemoLicense()
        {
            return new CustomerAction(User.Customer_Id).GetALTALIXDemoLicense();
        }

        /// <summary>
        /// Takes a seat on the licence; throws Noavailablelicenses when all its seats are taken. A
        /// seat the user already has is kept.
        /// </summary>
        public void AddLicense(Guid licenseid)
        {
            if (LicenseContext.Current.GetUserLicenseByIdAndUserId(licenseid, Id) != null)
                return;
            var license = new LicenseAction(licenseid);
            if (license.GetUserCount() >= license.License.Count)
                throw new Noavailablelicenses();
            license.AssignUserToLicense(Id);
        }

        public void RemoveUserLicense(Guid licenseid)
        {
            LicenseContext.Current.DeleteUserLicense(licenseid, Id);
        }

        public void DeleteAllUserLicenses()
        {
            LicenseContext.Current.DeleteAllUserLicenses(Id);
        }

        public void DeleteUserLicensesFromCustomer(Guid customerid)
        {
            LicenseContext.Current.DeleteUserLicenseFromCustomer(customerid, Id);
        }

        /// <summary>
        /// The customer's valid MVO or ALTALIX licence, paid before demo; throws Noavailablelicenses
        /// when it has none.
        /// </summary>
        private Guid GetCustomerLicenseId(bool mvo)
        {
            var ca = new CustomerAction(User.Customer_Id);
            var license = mvo
                ? ca.GetValidLicense(Applications.MatchBoard) ?? ca.GetValidLicense(Applications.DemoMatchBoardViewer)
                : ca.GetValidLicense(Applications.MatchMakingSystem) ?? ca.GetValidLicense(Applications.DemoMatchMakingSystem);
            if (license == null)
                throw new Noavailablelicenses();
            return license.Id;
        }

        #endregion
    }
}
