using System.Data;
using DapperExtensions;
using StorageBase.Db.Model;

namespace StorageBase.Db
{
    public static class ItemUpdateExtension
    {
        /// <summary>
        /// Updates a file or folder row in the table of its model class (Files or Folders), also
        /// when the object is one of the lazy loaded subclasses.
        /// </summary>
        public static bool Update(this IDbConnection connection, Item item, bool ignoreAllKeyProperties)
        {
            if (item is Folder)
                return connection.Update<Folder>((Folder)item, null, null, ignoreAllKeyProperties);
            return connection.Update<File>((File)item, null, null, ignoreAllKeyProperties);
        }
    }
}
