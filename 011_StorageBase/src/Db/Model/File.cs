/*
 * A stored file: an Item with revision, size, creation and change data, and the Storage_Id of the
 * storage that holds its content. The copy constructor lets FileLazyLoaded wrap a plain File and
 * keep every value.
 */
using OnlineBase.Model;
using OnlineBase.Security;
using System;

namespace StorageBase.Db.Model
{
    public class File : Item, IModelBase, SelfTestDBModel
    {
        public Boolean Binary { get; set; }

        public int Revision { get; set; }

        public long Size { get; set; }

        public DateTime ModifyDate { get; set; }
        public Guid ModifyByUserId { get; set; }        
        /// <summary>
        /// Null means the name has not been looked up yet; FileLazyLoaded.GetModifiedByUser fills
        /// it from ModifyByUserId and writes it back.
        /// </summary>
        public string ModifyByUser { get; set; }

        public DateTime CreateDate { get; set; }

        /// <summary>
        /// FileLazyLoaded resolves this id to a Storage through StorageAction.
        /// </summary>
        public virtual Guid Storage_Id { get; set; }

        public Boolean PublicMap { get; set; }

        public File()
            : base()
        {
        }

        public File(File copy)
            : base(copy)
        {            
            Binary = copy.Binary;
            Revision = copy.Revision;
            Size = copy.Size;
            ModifyDate = copy.ModifyDate;
            ModifyByUserId = copy.ModifyByUserId;
            ModifyByUser = copy.ModifyByUser;
            CreateDate = copy.CreateDate;
            Parent_Id = copy.Parent_Id;
            Storage_Id = copy.Storage_Id;            
            PublicMap = copy.PublicMap;
        }
    }
}
