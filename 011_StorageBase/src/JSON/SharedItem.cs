/*
 * Pairs an access level with a shared folder or a shared file.
 */
using StorageBase.Db.Model;

namespace StorageBase.JSON {
    public class SharedItem {
        public AccessType access { get; set; }
        public JSONFolder folder { get; set; }
        public JSONFile file { get; set; }
    }
}
