/*
 * A folder is an Item with no fields of its own; the copy constructor copies the Item values
 * through the base.
 */
using OnlineBase.Model;

namespace StorageBase.Db.Model
{
    public class Folder : Item, IModelBase, SelfTestDBModel
    {
        public Folder()
            : base()
        {
        }

        public Folder(Folder copy)
            : base(copy)
        {
        }
    }
}
