/*
 * Computes the access the logged-in user has to a user record. Without a login, it returns
 * DBAccess(true, false, false, false). Otherwise, read is true, write is set for the user's own
 * record or for an admin of the same customer, and only the admin case sets updateowner.
 */
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using SecurityBase;

namespace LicenseBase.Security
{
    public class UserAccessBuilder : AccessBuilderBase<DbUser>
    {
        public override DBAccess BuildDBAccess(ISecurityEnabled obj)
        {
            DbUser dbuser = obj as DbUser;

            bool read = true;
            bool write = false;
            bool updateowner = false;

            DbUser curruser = UserLogin.CurrentUser?.DbUser;
            if (curruser == null)
            {
                return new DBAccess(true, false, false, false);
            }

            if (dbuser.Id == curruser.Id)
            {
                write = true;
            }
            else if (curruser.Admin && dbuser.Customer_Id == curruser.Customer_Id)
            {
                write = true;
                updateowner = true;
            }

            // write fills both the second and the third arguments.
            return new DBAccess(read, write, write, updateowner);
        }
    }
}
