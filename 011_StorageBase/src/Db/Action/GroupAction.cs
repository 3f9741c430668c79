/*
 * Wraps one group row in a lazily loaded object and lets it be used only by a logged-in user of
 * the group's customer, with static helpers for customer-wide group work and CSV user import.
 * Every constructor runs SecurityCheckCustomer, so building an action for a foreign group throws
 * ViewNotAllowed before any other call; Rename, Delete, AddUser and RemoveUser also run
 * SecurityCheckAdmin. GetNextGroupName makes names unique per customer, both when a group is
 * created and when groups move to another customer. Adding a user copies the group's access
 * descriptors to that user, and removing the user deletes them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using StorageBase.Db.LazyLoad;
using OnlineBase.Converter;
using LicenseBase.JSON;
using System.Transactions;
using StorageBase.Db.Model;
using Dapper;
using DapperExtensions;
using static OnlineBase.Security.DBAccess;
using StorageBase.JSON;
using LicenseBase.Security;
using OnlineBase.Resources.Language;
using OnlineBase.Models;
using System.Web;
using OnlineBase;

namespace StorageBase.Db.Action
{
    public class GroupAction
    {
        /// <summary>
        /// Lazy wrapper around the group row; it is cast back to Group before Dapper Update and
        /// Delete calls.
        /// </summary>
        public GroupLazyLoaded Group { get; private set; }

        /// <summary>
        /// Loads the row by id, and the customer check then runs against the loaded group.
        /// </summary>
        public GroupAction(Guid groupid)
        {
            Group = new GroupLazyLoaded(Get(groupid));
            SecurityCheckCustomer();
        }

        public GroupAction(Group group)
        {
            Group = new GroupLazyLoaded(group);
            SecurityCheckCustomer();
        }

        public GroupAction(GroupLazyLoaded group)
        {
            Group = group;
            SecurityCheckCustomer();
        }

        public static Group Get(Guid id)
        {
            // Dapper Extensions lookup by primary key on the connection of the current storage
            // context.
            return StorageContext.Current.Connection.Get<Group>(id);
        }

        public JSONGroup GetJsonGroup()
        {
            return (JSONGroup)JsonConverterFactory.Instance.Convert(Group);
        }

        public static JSONGroup GetGroupByName(string name)
        {
            // The lookup is scoped to the current user's customer, so a group with the same name
            // in another customer is not found; the new GroupAction still repeats the customer
            // check.
            Guid customerid = UserLogin.CurrentUser.DbUser.Customer_Id;

            return new GroupAction(StorageContext.Current.GetGroupByName(name,customerid)).GetJsonGroup();
        }

        public void SecurityCheckCustomer()
        {
            // Compares customer ids only; the admin flag does not matter here.
            if (UserLogin.CurrentUser.DbUser.Customer_Id != Group.Customer_Id)
            {
                throw new ViewNotAllowed(Group);
            }
        }

        public static void DeleteGroupsForCustomer(Guid customerid)
        {
            // Runs no customer or admin check itself.
            StorageContext.Current.DeleteGroupsByCustomer(customerid);
        }

        public void SecurityCheckAdmin()
        {
            DbUser user = UserLogin.CurrentUser.DbUser;

            // The customer mismatch is tested first, so a user from another customer gets
            // ViewNotAllowed even if admin; only a non-admin of the same customer gets
            // UpdateNotAllowed.
            if (user.Customer_Id != Group.Customer_Id)
            {
                throw new ViewNotAllowed(Group);
            }
            
            if (!user.Admin)
            {
                throw new UpdateNotAllowed(Group);
            }
        }

        public static void MoveGroups(Guid oldcustomer, Guid newcustomer)
        {
            // Each GroupAction built here runs SecurityCheckCustomer, so the current user must
            // belong to oldcustomer or the first group throws.
            foreach (var item in StorageContext.Current.GetGroupsForCustomer(oldcustomer))
            {
                var action = new GroupAction(item);

                // The name is checked against the new customer's groups; moving "Sales" to a
                // customer that already has "sales" yields "Sales1".
                string name = GetNextGroupName(action.Group.Name, newcustomer);
                
                if (action.Group.Name != name)
                {
                    // Rename comes before ChangeCustomer because its SecurityCheckAdmin compares
                    // the current user's customer with the group's, which is still the old one
                    // here; it also requires an admin, while ChangeCustomer does no check.
                    action.Rename(name);
                }

                action.ChangeCustomer(newcustomer);
            }
        }

        public void ChangeCustomer(Guid newcustomer)
        {

            // Writes the whole group row, with no security check and no name deduplication.
            Group.Customer_Id = newcustomer;
            StorageContext.Current.Connection.Update((Group)Group);
                
        }

        public static IList<JSONGroup> GetGrupsForMyCustomer()
        {
            Guid customerid = UserLogin.CurrentUser.DbUser.Customer_Id;

            // The query filters by customer id, so no per-group customer check is made.
            var grps = StorageContext.Current.GetGroupsForCustomer(customerid);

            List<JSONGroup> jsons = new List<JSONGroup>();

            foreach (var item in grps)
            {
                JSONGroup json = (JSONGroup)JsonConverterFactory.Instance.Convert(item);

                jsons.Add(json);
            }

            return jsons;
        }

        private static string GetNextGroupName(string name, Guid customerid)
        {
            // Candidates come from GetGroupsByNameLike for this customer; lowercasing makes the
            // match ignore case, while the returned name keeps the caller's casing.
            var names = StorageContext.Current.GetGroupsByNameLike(name, customerid).ToList();

            for (int i = 0; i < names.Count; i++)
            {
                names[i] = names[i].ToLower();
            }

            names.Sort();

            // BinarySearch is only reliable when the list is sorted by the same comparer, so the
            // lowercased list is sorted with the default comparer first.
            if (names.BinarySearch(name.ToLower()) < 0)
            {
                // No existing name matches, ignoring case.
                return name;
            }

            // Suffixes are appended with no separator: with "team", "team1" and "team3" present,
            // i=1 is found, i=2 is not, so "Team" becomes "Team2".
            for (int i = 1; i < 1000; i++)
            {
                if (names.BinarySearch(name.ToLower()+i) < 0)
                {
                    return name + i;
                }
            }

            // All 999 numbered names are taken, so a new GUID string is appended instead.
            return name+Guid.NewGuid().ToString();
        }

        public static string ParseCSVFile(string data, bool mvo = false)
        {
            // Collects the emails that are already used by other users.
            string failed = "";
            
            var customer = (Customer)new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).Customer;

            string customername = customer.Name;

            //parse data
            string[] sIndex = new string[] { ",",";"};


            
            // Blank lines are removed, so the header is the first non-empty line and the index i
            // below counts only non-empty lines; input with no such line fails at lines[0].
            string[] lines = data.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // Header cells keep empty entries, like the data rows below, so column indexes match.
            string[] columns = lines[0].Split(sIndex, StringSplitOptions.None);

            
            string lang = UserLogin.CurrentUser.DbUser.Language;

            int emailcolumn = -1;
            int namecolumn = -1;

            for (int p = 0; p < columns.Length; p++)
            {
                // Header cells are trimmed and matched ignoring case; if a header appears twice,
                // the later column wins.
                string cp = columns[p].Trim().ToLower();

                if (cp.Equals("email"))
                    emailcolumn = p;

                if (cp.Equals("name"))
                    namecolumn = p;
            }

            // Both columns are required, otherwise a localized error is thrown before any user is
            // created.
            if (emailcolumn == -1 || namecolumn == -1)
            {
                throw new Exception(ErrorMessages.CSV_Import_Error_Missing_column);
            }

            for (int i = 1; i < lines.Length; i++)
            {
                
                // A row with fewer cells than a needed column throws IndexOutOfRangeException
                // inside the try and is reported as an unknown error at that line.
                columns = lines[i].Split(sIndex, StringSplitOptions.None);

                try
                {
                    // Email and name are trimmed, a new GUID string is passed as the second
                    // argument, and the importing user's language is used.
                    var ua = new UserAction(UserAction.CreateUser(columns[emailcolumn].Trim(),Guid.NewGuid().ToString(),columns[namecolumn].Trim(),false,null,false,true,lang).UserId);

                    //send password
                    
                    Guid id = ua.CreatePasswordReset();

                    // The link carries the reset id; mvo picks the hardcoded root URL setting with
                    // "account/setpassword", else the site root with "/account/ResetPassword".
                    string url;

                    if (mvo)
                    {
                        url = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl + "account/setpassword?guid=" + id.ToString();
                    }
                    else
                    {
                        url = Settings.GetSiteRoot() + "/account/ResetPassword?guid=" + id.ToString();
                    }

                    // mvo also chooses the application passed to the welcome mail.
                    MailAction.SendWelcomeToCustomerEmail(ua.User, customername,url, mvo ? Applications.RISMVO : Applications.ALTALIX);

                }
                catch (Exception ex)
                {
                    if (ex is UserAction.InvalidPassword)
                    {
                        // "xx" is replaced by the row index i; the header is 0, so the first data
                        // row is reported as 1.
                        throw new Exception(ErrorMessages.Failed_at_line_xx_invalid_password.Replace("xx", "" + i));
                    }
                    else if (ex is UserAction.Noavailablelicenses)
                    {
                        throw new Exception(ErrorMessages.Failed_at_line_xx_no_license.Replace("xx", "" + i));
                    }
                    else if (ex is FormatException)
                    {
                        throw new Exception(ErrorMessages.Failed_at_line_xx_invalid_email.Replace("xx", "" + i));
                    }
                    else if (ex is UserAction.EmailUsedByOtherUser)
                    {
                        // Only this case continues; the raw, untrimmed cell is appended with ";".
                        // Any other exception stops the import at this row, and rows handled
                        // before it stay as this method left them.
                        failed += columns[emailcolumn] + ";";
                    }
                    else
                    {
                        throw new Exception(ErrorMessages.Failed_at_line_xx_Unknown_error.Replace("xx", "" + i));
                    }
                }
            }

            return failed;
        }

        public static JSONGroup CreateNewGroup(string name)
        {
            DbUser user = UserLogin.CurrentUser.DbUser;


            Group grp = new Group();

            // Deduplicated before insert, so "Sales" becomes "Sales1" when "sales" exists.
            grp.Name = GetNextGroupName(name,user.Customer_Id);

            grp.Customer_Id = user.Customer_Id;

            // The check runs after the entity is built, so the exception carries the new group.
            if (!user.Admin)
            {
                throw new InsertNotAllowed(grp);
            }

            StorageContext.Current.Connection.Insert(grp);

            // The new action reruns the customer check, which passes because grp.Customer_Id is
            // the user's own.
            return new GroupAction(grp).GetJsonGroup();
        }

        public void Delete()
        {
            // Only the admin check runs; rows that reference the group are not touched in this
            // method.
            SecurityCheckAdmin();

            StorageContext.Current.Connection.Delete((Group)Group);
        }

        public void AddUser(Guid userid)
        {
            SecurityCheckAdmin();

            GroupUser gu = new GroupUser();
            // The membership row is inserted before the descriptor copies.
            gu.Group_Id = Group.Id;

            gu.User_Id = userid;

            StorageContext.Current.Connection.Insert(gu);

            //add all ad that the group has to the user

            foreach (Accessdescriptor access in StorageContext.Current.GetAccessDescriptorsForGroup(Group.Id))
            {
                // Each copy keeps Group_Id so it can be found by group and user when the user is
                // removed; File_Id and Workspace_Id point the copy at the same item.
                Accessdescriptor newAccessdescriptor = new Accessdescriptor() 
                { 
                    Access=access.Access, 
                    Group_Id=Group.Id, 
                    User_Id = userid,
                    File_Id = access.File_Id,
                    Workspace_Id = access.Workspace_Id
                };

                StorageContext.Current.Connection.Insert(newAccessdescriptor);
            }
        }

        public void AddUsers(IList<Guid> userids)
        {
            // Checked once here and again inside each AddUser.
            SecurityCheckAdmin();

            foreach (var userid in userids)
            {
                // Users are added in order; an exception stops the loop and leaves the earlier
                // users added.
                AddUser(userid);
            }
        }

        public void RemoveUser(Guid userid)
        {
            SecurityCheckAdmin();

            // Removes the membership first, then the descriptors this group gave the user.
            StorageContext.Current.DeleteUserGromGroup(Group.Id, userid);

            StorageContext.Current.DeleteAccessDescriptorsForUserInGroup(Group.Id, userid);
        }

        public static void RemoveUserFromAllGroups(Guid userId)
        {
            

            // No security check is made here.
            StorageContext.Current.RemoveUserFromAllGroups(userId);
        }

        public void RemoveUsers(IList<Guid> userids)
        {
            SecurityCheckAdmin();

            foreach (var userid in userids)
            {
                RemoveUser(userid);
            }
        }

        public void Rename(string name)
        {
            SecurityCheckAdmin();
            // The name is stored as given; unlike creation, it does not go through
            // GetNextGroupName.
            Group.Name = name;
            

            StorageContext.Current.Connection.Update((Group)Group);
        }
    }
}
