using LicenseBase.Db.Action;
using static OnlineBase.Security.DBAccess;
using StorageBase.Db.Model;
using DapperExtensions;
using OnlineBase;
using LicenseBase.Db.Model;
using OnlineBase.Models;
using OnlineBase.Converter;
using StorageBase.JSON;
using System;
using OnlineBase.Resources;
namespace StorageBase.Db.Action
{
    /// <summary>
    /// Base for actions on a stored item. Item is overridden by subclasses, and this base returns
    /// default(T), so members that read Item need a subclass.
    /// </summary>
    public abstract class ItemAction<T, Entity> where T : Item, Entity where Entity : Item
    {
        public Guid ItemId { get; set; }
        protected T _item;

        protected virtual T Item { get { return default(T); } }
        
        

        public ItemAction(Guid id)
        {
            ItemId = id;
        }

        public ItemAction(T item)
        {
            ItemId = item.Id;
            _item = item;
        }


        public string Name
        {
            get { return Item.Name; }
        }

        public Guid? Parent_Id { get { return Item.Parent_Id; } }
    
        public Guid User_Id { get { return Item.User_Id; } }

        /// <summary>
        /// Names longer than 255 characters are cut to 255 before validation. Only the item's owner
        /// may rename it.
        /// </summary>
        public virtual void Rename(string name)
        {
            if (name.Length > 255)
            {
                name = name.Substring(0, 255);
            }

            if (Item.User_Id != UserLogin.CurrentUser.Id)
            {
                throw new UpdateNotAllowed(Item);
            }

            if (!StringValidator.IsValidFileName(name))
            {
                throw HttpExceptionEx.InvalidFileName();
            }

            Item.Name = name;
            
            StorageContext.Current.Connection.Update<Entity>(Item);
        }

        /// <summary>
        /// Builds "xxxxx/parent/.../name", starting with the first 5 characters of the owner's id.
        /// It walks Parent_Id up to a folder with no parent, loading one folder per level.
        /// </summary>
        public string GetItemPath()
        {
            string path = Item.Name;

            Guid? parentId = Parent_Id;

            while (parentId.HasValue)
            {
                FolderAction fa = new FolderAction(parentId.Value);

                path = fa.Name + "/" + path;

                parentId = fa.Parent_Id;
            }

            path = User_Id.ToString().Substring(0,5)
             + "/" +path;

            return path;
        }

        /// <summary>
        /// Hidden items will not be shown on RIS unless the user choose to show hidden items.
        /// </summary>
        /// <exception cref="UpdateNotAllowed">Only the owner of the item can change this property</exception>
        public virtual bool Hidden
        {
            get
            {
                return Item.Hidden;
            }
            set
            {
                if (Item.User_Id != UserLogin.CurrentUser.Id)
                {
                    throw new UpdateNotAllowed(Item);
                }

                // An unchanged value returns before the database update, but the owner check above
                // still runs.
                if (Item.Hidden == value)
                {
                    return;
                }

                Item.Hidden = value;

                StorageContext.Current.Connection.Update<Entity>(Item);
            }
        }

        /// <summary>
        /// Disabled items will be seen as disabled. This will make the users know that the items cannot be edited. this is usually used if they are in a backup set.
        /// </summary>
        /// <exception cref="UpdateNotAllowed">Only the owner of the item can change this property</exception>
        public virtual bool Disabled
        {
            get
            {
                return Item.Disabled;
            }
            set
            {
                if (Item.User_Id != UserLogin.CurrentUser.Id)
                {
                    throw new UpdateNotAllowed(Item);
                }

                // Same as Hidden: owner only, and no write when the value is unchanged.
                if (Item.Disabled == value)
                {
                    return;
                }

                Item.Disabled = value;

                StorageContext.Current.Connection.Update<Entity>(Item);
            }
        }
    }
}
