/*
 * Kinds of user account change; the last three names alias 4, 5 and 3, leaving six distinct
 * values.
 */
namespace LicenseBase.Db.Action
{
    public enum UserSettings
    {
        Admin_rights_added = 0,
        Admin_rights_removed = 1,
        Email = 2,
        Password_updated = 3,
        Externallogin_added = 4,
        Externallogin_removed = 5,
        Added_External_Login = Externallogin_added,
        Removed_External_Login = Externallogin_removed,
        Password = Password_updated
    }
}
