/*
 * Mirrors Active Directory users into the license database and authenticates logins against the
 * directory. Both paths read the domain and two group names from ADConfig. They treat members,
 * direct or nested, of the admin group as admins and members of either group as eligible, and they
 * grant the fixed license of the fixed customer only while that customer's seat count allows. Sync
 * runs three steps in order: it collects enabled users with an email from both groups, creates or
 * updates the matching database users, then strips the license from every database user whose
 * email is no longer in that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using LicenseBase.Db.Model;
using LicenseBase.Db.Action;
using LicenseBase.JSON;
using System.DirectoryServices.AccountManagement;
using LicenseBase.Db;
using Microsoft.AspNet.Identity;
using DapperExtensions;
using Dapper;

namespace LicenseBase.Security
{
    public class AdSync
    {
        /// <summary>
        /// Fixed license and customer identifiers that every grant, removal and seat count in this
        /// class refers to.
        /// </summary>
        public static Guid LicenseId = new Guid("21111111-1111-1111-1111-111111111111");
        public static Guid CustomerId = new Guid("11111111-1111-1111-1111-111111111111");

        protected ADConfig Config;

        /// <summary>
        /// Set only when UpdateUsers runs out of seats while creating users; otherwise it stays
        /// false.
        /// </summary>
        public bool LicenseExceeded { get; private set; }

        public AdSync()
        {
            Config = ADConfig.GetThis();
            LicenseExceeded = false;
        }

        /// <summary>
        /// Callers can check this before Sync, which opens a directory context without testing
        /// Config itself.
        /// </summary>
        public bool IsValid()
        {
            if (Config == null)
                return false;
            if (string.IsNullOrEmpty(Config.Domain))
                return false;
            return true;
        }

        /// <summary>
        /// Accepts either an email or an account name in email, and returns the database user on
        /// success. It returns null when the account is unknown, has no email, fails the password
        /// check or is in neither group, and also on any error other than a lockout. A locked
        /// account raises LoginLockedOut.
        /// </summary>
        public DbUser GetUserFromEmail(string email, string password)
        {
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, Config.Domain, Config.DomainUser, Config.DomainPassword))
                {
                    UserPrincipal aduser = null;
                    try
                    {
                        // Only strings containing '@' are tried as email addresses. If that finds
                        // nothing, or the value is a plain name, it is looked up as the account
                        // name and replaced by the directory email, which then keys the database
                        // lookup.
                        if (email.Contains('@'))
                        {
                            using (UserPrincipal up = new UserPrincipal(pc))
                            {
                                up.EmailAddress = email;

                                using (var search = new PrincipalSearcher(up))
                                {
                                    aduser = search.FindOne() as UserPrincipal;
                                }
                            }
                        }

                        if (aduser == null)
                        {
                            using (UserPrincipal up = new UserPrincipal(pc))
                            {
                                up.SamAccountName = email;

                                using (var search = new PrincipalSearcher(up))
                                {
                                    aduser = search.FindOne() as UserPrincipal;
                                    if (aduser == null)
                                    {
                                        return null;
                                    }
                                    email = aduser.EmailAddress;
                                    if (string.IsNullOrEmpty(email))
                                        return null;
                                }
                            }
                        }

                        // Checked before the password, so a locked account is reported as a
                        // lockout rather than as a failed login.
                        if (aduser.IsAccountLockedOut())
                        {
                            throw new LoginLockedOut();
                        }

                        // Credentials are validated against the user principal name, not against
                        // the value the user entered.
                        if (pc.ValidateCredentials(aduser.UserPrincipalName, password))
                        {
                            DbUser user = UserAction.Get(email);
                            bool isMember = false;
                            bool admin = false;
                            using (var gp = GroupPrincipal.FindByIdentity(pc, Config.ADGroup))
                            {
                                isMember = gp != null && IsMemberOfGroup(pc, gp, aduser);
                            }
                            using (var agp = GroupPrincipal.FindByIdentity(pc, Config.ADAdminGroup))
                            {
                                admin = agp != null && IsMemberOfGroup(pc, agp, aduser);
                            }
                            // Membership in the admin group alone is enough to log in.
                            if (admin)
                                isMember = true;

                            if (!isMember)
                                return null;

                            // The first successful login creates the database user with a random
                            // password and with the name and email taken from the directory.
                            if (user == null)
                            {
                                user = new DbUser();
                                SetUserFromAdUser(user, aduser);
                                user = CreateUser(user);
                            }

                            UserAction action = new UserAction(user);
                            // Keeps the database admin flag equal to admin group membership on
                            // every login.
                            if (admin != user.Admin)
                            {
                                JSONUserExtended updateUser = action.GetJsonUserExtended();
                                updateUser.Admin = admin;
                                
                                action.Update(updateUser, true, false, false);
                            }

                            if (!action.HasAccessToSW())
                            {
                                CustomerAction customer = new CustomerAction(CustomerId);
                                var license = customer.GetALTALIXLicense();
                                int userCount = customer.GetALTALIXUserCount();
                                // A seat is granted only if assigned users are fewer than the
                                // license count. With 10 seats and 10 users, the user is still
                                // returned but gets no access.
                                if (license.Count - userCount > 0)
                                {
                                    action.AddLicense(LicenseId);
                                }
                            }

                            return user;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    finally
                    {
                        // Disposes the principal whichever branch returned.
                        if (aduser != null)
                            aduser.Dispose();
                    }
                }
            }
            catch (LoginLockedOut)
            {
                throw;
            }
            catch (Exception)
            {
                // Any directory or database error ends as a failed login.
                return null;
            }
        }

        public class LoginLockedOut : Exception
        {
            public LoginLockedOut() : base("Account locked out")
            {
            }

        }

        /// <summary>
        /// Each character takes four random bytes as an unsigned integer reduced modulo the 66
        /// allowed characters; a value of 100 gives index 34, which is 'K'.
        /// </summary>
        public static string GeneratePassword(int passwordLength = 8)
        {
            string _allowedChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789!@$?_-";
            char[] chars = new char[passwordLength];
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < passwordLength; i++)
                {
                    rng.GetBytes(buffer);
                    chars[i] = _allowedChars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)_allowedChars.Length)];
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// Checks direct membership first and only then walks all groups reachable through nesting.
        /// </summary>
        bool IsMemberOfGroup(PrincipalContext pc, GroupPrincipal gp, UserPrincipal aduser)
        {
            if (aduser.IsMemberOf(gp))
                return true;
            return GetGroupsRecursive(aduser, pc).Contains(gp);
        }

        /// <summary>
        /// Returns the principal's groups and their parent groups, depth first; nested results are
        /// appended without a duplicate check. A failure stops the walk and returns what this call
        /// had collected so far.
        /// </summary>
        private List<Principal> GetGroupsRecursive(Principal principal ,PrincipalContext pc)
        {
            var list = new List<Principal>();
            try
            {
                foreach (var entry in principal.GetGroups(pc))
                {
                    if (!list.Contains(entry))
                        list.Add(entry);
                    list.AddRange(GetGroupsRecursive(entry, pc));
                }
            }
            catch
            {
            }
            return list;
        }

        public void Sync()
        {
            using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, Config.Domain, Config.DomainUser, Config.DomainPassword))
            {
                // RemoveDisabledUsers compares against this same list, so users created in
                // UpdateUsers are part of the set it keeps.
                List<DbUser> users = GetAllAdUsers(pc);
                this.UpdateUsers(users);
                this.RemoveDisabledUsers(users, pc);
            }
        }

        protected List<DbUser> GetAllAdUsers(PrincipalContext pc)
        {
            List<DbUser> users = new List<DbUser>();

            // The plain group is read first and the admin group second, so a user in both ends
            // with Admin set to true.
            using (var gp = GroupPrincipal.FindByIdentity(pc, Config.ADGroup))
            {
                if (gp != null)
                {
                    users = GetUsersInGrouprecursive(gp, users, false);
                }
            }
            using (var gp = GroupPrincipal.FindByIdentity(pc, Config.ADAdminGroup))
            {
                if (gp != null)
                {
                    users = GetUsersInGrouprecursive(gp, users , true);
                }
            }
            return users;
        }

        protected static List<DbUser> GetUsersInGrouprecursive(GroupPrincipal group, List<DbUser> users, bool admin)
        {
            foreach (var _member in group.Members)
            {
                // Members are resolved by SID. Anything not found as a user is recursed into if it
                // is a group, and otherwise skipped.
                var aduser = UserPrincipal.FindByIdentity(group.Context, IdentityType.Sid, _member.Sid.ToString());
                if (aduser == null)
                {
                    //might be a group
                    if (_member is GroupPrincipal)
                    {
                        // The recursive call adds into the same list, so its return value is not
                        // needed.
                        GetUsersInGrouprecursive(((GroupPrincipal)_member), users, admin);
                    }
                    continue;
                }
                // Users that are disabled, whose enabled state is unknown, or that have no email
                // are left out.
                if (!aduser.Enabled.HasValue)
                    continue;
                if (!aduser.Enabled.Value)
                    continue;
                if (string.IsNullOrWhiteSpace(aduser.EmailAddress))
                    continue;
               
                // Emails are matched case-insensitively, and a repeated user has Admin overwritten
                // with the current group's flag.
                DbUser user = users.FirstOrDefault(x => string.Compare(x.Email, aduser.EmailAddress, true) == 0);
                if (user == null)
                {
                    user = new DbUser();
                    SetUserFromAdUser(user, aduser);
                    user.Admin = admin;
                    users.Add(user);
                }
                else
                    user.Admin = admin;
            }
            return users;
        }



        private static void SetUserFromAdUser(DbUser user, UserPrincipal aduser)
        {
            user.Email = aduser.EmailAddress;
            user.Name = aduser.DisplayName;
        }


        /// <summary>
        /// Users have been disabled in AD and need to be disabled in system
        /// </summary>
        /// <param name="adusers"></param>
        protected void RemoveDisabledUsers(List<DbUser> adusers, PrincipalContext pc)
        {
            // Keys are lowercased emails. Add throws on a duplicate, which is caught and logged,
            // so only the first user with that email is kept.
            Dictionary<string, DbUser> users = new Dictionary<string, DbUser>();
            foreach (var user in adusers)
            {
                try
                {
                    users.Add(user.Email.ToLower(), user);
                }
                catch
                {
                    string txt = string.Format("Active Directory Sync: the same email used on multiple users, {0}", user.Email);
                    this.Log(txt);
                }
            }

            int count = 0;
            var cusers = LicenseContext.Current.GetAllUsers(OnlineBase.JSON.SortParam.NameASC);
            foreach (var cuser in cusers)
            {
                // Every database user whose email is not among the enabled directory users loses
                // this class's license; the user record itself stays.
                if (!users.ContainsKey(cuser.Email.ToLower()))
                {
                    //user not in AD, counting as disabled
                    UserAction ua = new UserAction(cuser);
                    ua.RemoveUserLicense(AdSync.LicenseId);
                    count++;
                }
            }
            if (count > 0)
            {
                string txt = string.Format("Active Directory Sync: {0} user(s) disabled", count);
                this.Log(txt);               
            }
        }


        protected void UpdateUsers(List<DbUser> adusers)
        {
            // Free seats are computed once up front as the license count minus the users already
            // assigned, for example 50 − 47 = 3. Each created user consumes one seat.
            CustomerAction customer = new CustomerAction(CustomerId);
            var license = customer.GetALTALIXLicense();
            int userCount = customer.GetALTALIXUserCount();
            int available = license.Count - userCount;
            int useradded = 0;
            HashSet<Guid> userupdated = new HashSet<Guid>();

            foreach (var aduser in adusers)
            {
                DbUser user = UserAction.Get(aduser.Email);
                bool update = false;
                if (user == null)
                {
                    // When no seats remain, admins are mailed and the loop stops, so the remaining
                    // directory users are neither created nor updated in this run.
                    if (available == 0)
                    {
                        //license exceeded, send email and mark that we should stop the sync service
                        this.LicenseExceeded = true;
                        SendLicenseExceddedEmail();
                        break;
                    }
                    else
                    {
                        available--;
                        user = CreateUser(aduser);
                        useradded++;
                    }
                }
                else
                {
                    UserAction action = new UserAction(user);
                    //no check for contingent license. User might receive access or not, but we already know how many accesses there is.
                    if (!action.HasAccessToSW())
                    {
                        useradded++;
                        action.AddLicense(AdSync.LicenseId);
                    }
                    if (user.Name != aduser.Name)
                    {
                        user.Name = aduser.Name;
                        update = true;
                    }
                    if (user.Admin != aduser.Admin)
                    {
                        user.Admin = aduser.Admin;
                        update = true;
                    }

                    // Only a changed name or admin flag causes a database write.
                    if (update)
                    {
                        userupdated.Add(user.Id);
                        LicenseContext.Current.Connection.Update(user);
                    }
                }
                
            }
            if (useradded > 0)
            {
                string txt = string.Format("Active Directory Sync: {0} new user(s) added", useradded);
                this.Log(txt);
            }
            if (userupdated.Count > 0)
            {
                string txt = string.Format("Active Directory Sync: {0} user(s) updated", userupdated.Count);
                this.Log(txt);
            }
            
        }

        /// <summary>
        /// Runs the same comparison as RemoveDisabledUsers but changes nothing. It returns the
        /// database users that would lose the license, or an empty list when no domain is
        /// configured.
        /// </summary>
        public List<JSONUserExtended> GetDeletedUsers()
        {
            List<JSONUserExtended> removed = new List<JSONUserExtended>();
            if (Config == null || string.IsNullOrEmpty(Config.Domain))
                return removed;
            
            using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, Config.Domain, Config.DomainUser, Config.DomainPassword))
            {
                List<DbUser> adUsers = GetAllAdUsers(pc);
                Dictionary<string, DbUser> users = new Dictionary<string, DbUser>();
                foreach (var user in adUsers)
                {
                    try
                    {
                        users.Add(user.Email.ToLower(), user);
                    }
                    catch
                    {
                        //duplicate email
                    }
                }
                var cusers = LicenseContext.Current.GetAllUsers(OnlineBase.JSON.SortParam.Email);
                foreach (var cuser in cusers)
                {
                    if (!users.ContainsKey(cuser.Email.ToLower()))
                    {
                        //user not in AD, counting as disabled
                        UserAction ua = new UserAction(cuser);
                        removed.Add(ua.GetJsonUserExtended());
                    }
                }
            }
            return removed;
        }

        private void SendLicenseExceddedEmail()
        {
            // Every admin of the fixed customer receives the license-exceeded mail.
            var admins = LicenseContext.Current.GetAdminsByCustomer(CustomerId);
            foreach (var admin in admins)
            {
                MailAction.SendLicenseExceededEmail(admin.Email);
            }
        }

        DbUser CreateUser(DbUser aduser)
        {
            // Creates the account under the fixed customer with a generated password, then reloads
            // it by the email the creation returned.
            var json = UserAction.CreateUser(aduser.Email, AdSync.GeneratePassword(), aduser.Name, false, CustomerId, true, true, "");
            return UserAction.Get(json.Email);
        }

        void Log(string txt)
        {
            
        }
        
    }
}
