/*
 * Int-backed enum where update is 0, upgrade 1 and downgrade 2.
 */
using LicenseBase.Db.Action;

namespace LicenseBase.JSON.Cleverbridge {
    public enum UpdateAction : int {
        upgrade = 1,
        downgrade = 2,
        update = 0
    }
}
