/*
 * Shares a file or folder by creating and deleting access descriptor rows, on top of ItemAction's
 * owner-only updates. Subclasses supply the item's rows through GetAccessDescriptors and the
 * workspace assignment through SetWorkspace; the methods here filter those rows by Group_Id and
 * User_Id. A group grant is stored as one row with only Group_Id plus one row per member carrying
 * both ids, while a direct grant has only User_Id. SetSharing takes a list of JSON grants and
 * routes each to SetUserAccess or SetGroupAccess, and both delete the previous grant before
 * inserting the new one.
 */
using StorageBase.Db.LazyLoad;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using static OnlineBase.Security.DBAccess;
using StorageBase.Db.Model;
using DapperExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using OnlineBase.Models;
using OnlineBase;
using OnlineBase.Converter;
using LicenseBase.JSON;
using StorageBase.JSON;
using System.Transactions;
using System.Web;

namespace StorageBase.Db.Action
{
    /// <summary>
    /// Class that handles sharing of a specific item
    /// </summary>
    public abstract class ItemSharingAction<T,Entity> : ItemAction<T,Entity> where T:Item, Entity where Entity:Item
    {
        public ItemSharingAction(Guid id)
            : base(id)
        {
        }

        public ItemSharingAction(T item) : base(item)
        {
        }

        /// <summary>
        /// Set the sharing of a group to all the users, that are in the group
        /// </summary>
        /// <param name="groupid"></param>
        /// <param name="access"></param>
        public virtual void SetGroupAccess(Guid groupid, AccessType access)
        {
            // Refused when a folder above the item is shared (see Shareable); after that, only the
            // owner may share.
            if (!Shareable())
            {
                throw new UpdateNotAllowed(Item);
            }

            if (UserLogin.CurrentUser.Id != Item.User_Id)
            {
                throw new SecurityException(Item);
            }

            DbUser user = UserLogin.CurrentUser.DbUser;

            // Loaded through the static Get, so no GroupAction customer check runs; the customer
            // is compared just below and a mismatch throws NoAccessToForeignGroup.
            GroupLazyLoaded group = new GroupLazyLoaded(GroupAction.Get(groupid));

            if (group.Customer_Id != user.Customer_Id)
            {
                throw new NoAccessToForeignGroup(group);
            }

            // Deletes the group row and every member copy, since all carry Group_Id; a NoAccess
            // request therefore simply revokes.
            RemoveGroupAccess(groupid);
            if (access != AccessType.NoAccess)
            {
                // The group row leaves User_Id unset; Owner ties it to this item.
                AccessdescriptorLazyLoaded ad = new AccessdescriptorLazyLoaded()
                {
                    Access = access,
                    Group_Id = group.Id,
                    Owner=Item
                };

                // insert accessdescriptor for group
                StorageContext.Current.Connection.Insert((Accessdescriptor)ad);

                //add accessdescriptor for each user in group
                foreach (var us in group.Users)
                {
                    // The owner check above means the current user is the owner, and skipping them
                    // keeps the owner from getting a group-derived row.
                    if (us.Id == user.Id)
                    {
                        continue;
                    }
                    ad = new AccessdescriptorLazyLoaded() 
                    { 
                        Access = access, 
                        Group_Id = group.Id, 
                        User_Id = us.Id,
                        Owner = Item
                    };
                    
                    
                    StorageContext.Current.Connection.Insert((Accessdescriptor)ad);
                }
            }
        }

        public List<JSONGroup> GetGroupAccess()
        {
            // Rows without User_Id are group rows; each group is loaded by Group_Id and converted,
            // and such rows must have Group_Id set or .Value throws.
            return GetAccessDescriptors().Where(x => !x.User_Id.HasValue).Aggregate(new List<JSONGroup>(), (list, x) => { list.Add((JSONGroup)JsonConverterFactory.Instance.Convert(GroupAction.Get(x.Group_Id.Value))); return list; });
        }

        public abstract IEnumerable<Accessdescriptor> GetAccessDescriptors();

        public virtual void RemoveGroupAccess(Guid groupid)
        {
            // Matches the group row and all of its member copies.
            var accesses = GetAccessDescriptors().Where(x => x.Group_Id != null && x.Group_Id == groupid);

            // ToList takes a snapshot before rows are deleted.
            foreach (var item in accesses.ToList())
            {
                StorageContext.Current.Connection.Delete(item);
            }
        }

        public virtual void SetUserAccess(Guid userId, AccessType access)
        {
            if (!Shareable())
            {
                throw new UpdateNotAllowed(Item);
            }

            if (UserLogin.CurrentUser.Id != Item.User_Id)
            {
                throw new SecurityException(Item);
            }

            if (userId == UserLogin.CurrentUser.Id)
            {
                // 409 Conflict when the owner tries to set their own grant.
                throw new HttpException(409, "Can Not change users own access");
            }

            // Exact runtime type checks: a folder may change only when it is outside any workspace
            // or is its own workspace root, and a file inside any workspace is refused.
            if (this.GetType() == typeof(FolderSharingAction))
            {
                if (Item.Workspace_Id != null && Item.Workspace_Id != Item.Id)
                {
                    throw new HttpException(409, "Can Not change access on folder on workspace");
                }
            }

            if (this.GetType() == typeof(FileSharingAction))
            {
                if (Item.Workspace_Id != null)
                {
                    throw new HttpException(409, "Can Not change access on file on workspace");
                }
            }

            //first remove the existing access of the user
            RemoveUserAccess(userId);

            // RemoveUserAccess deletes only rows with no Group_Id, so group-derived rows survive;
            // with NoAccess the user ends up with no direct row.
            if (access != AccessType.NoAccess)
            {
                AccessdescriptorLazyLoaded accessdescriptor = new AccessdescriptorLazyLoaded()
                {
                    Access = access,
                    User_Id = userId
                };

                accessdescriptor.Owner = Item;
                
                StorageContext.Current.Connection.Insert((Accessdescriptor)accessdescriptor);
            }
        }

        /// <summary>
        /// Set sharing by give json object.
        /// </summary>
        public virtual void SetSharing(List<JSONAccessDescriptor> accesses, bool mvo = false, string language = null)
        {

            // A non-empty list makes a folder its own workspace (ItemId), an empty list clears it;
            // an empty list deletes no existing descriptors here.
            if (this.GetType() == typeof(FolderSharingAction))
            {
                if (accesses.Count > 0)
                {
                    SetWorkspace(ItemId);
                }
                else
                {
                    SetWorkspace(null);
                }
            }

            foreach (var item in accesses)
            {
                if (!item.Group)
                {
                    //add/update useraccess

                    string url = "";

                    // The link is built from the item path after "?folder=", and it is only used
                    // when a user is resolved by email below.
                    if (mvo)
                    {
                        if (GetType() == typeof(FileSharingAction))
                        {
                            url = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl + "?folder=" + new FileAction(ItemId).GetItemPath();
                        }
                        else
                        {
                            url = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl + "?folder=" + new FolderAction(ItemId).GetItemPath();
                        }
                    }
                    else
                    {
                        if (GetType() == typeof(FileSharingAction))
                        {
                            url = Settings.GetSiteRoot() + "?folder=" + new FileAction(ItemId).GetItemPath();
                        }
                        else
                        {
                            url = Settings.GetSiteRoot() + "?folder=" + new FolderAction(ItemId).GetItemPath();
                        }
                    }


                    Guid userid;

                    if (item.UserId != null)
                    {
                        userid = item.UserId.Value;

                    }
                    else if (item.Email != null)
                    {
                        // The email is resolved through UserAction.GetUserByEmailForSharing, which
                        // receives the link, item name, a file flag, mvo, the language and the
                        // item id.
                        userid = UserAction.GetUserByEmailForSharing(item.Email, url, Item.Name, this.GetType() == typeof(FileSharingAction),mvo,language,ItemId).Id;

                    }
                    else
                    {
                        // An entry with neither id nor email stops the loop, and the entries
                        // before it stay applied.
                        throw new Exception("Unknown user");
                    }

                    // The owner's own entry is skipped, so SetUserAccess's 409 check is never hit
                    // by it.
                    if (Item.User_Id != userid)
                    {
                        SetUserAccess(userid, item.Access);
                    }

                }
                else
                {
                    // Group entries need Group_Id; .Value throws when it is missing.
                    SetGroupAccess(item.Group_Id.Value, item.Access);
                }

            }

        }

        protected abstract void SetWorkspace(Guid? workspace);


        /// <summary>
        /// Will return true if all folders was the parent is null, else false
        /// </summary>
        /// <returns></returns>
        private bool Shareable()
        {
            // Reloaded by id as a file, or as a folder when the file lookup yields null.
            Item item = FileAction.Get(ItemId) as Item ?? FolderAction.Get(ItemId) as Item;

            JSONFolder parent;
            if (item.Parent_Id.HasValue)// parent may be null to start with
            {
                parent = new FolderAction(item.Parent_Id.Value).GetJsonFolder();
            }
            else
            {
                // A top-level item is always shareable.
                return true;
            }

            // The walk begins at the parent's parent: for an item in C under A/B/C it checks B and
            // then A, not C, and it stops at a folder with no parent.
            while (parent.ParentId.HasValue)
            {
                //if parentid is in a workspace - then we cannot share it
                var accessdescriptors = StorageContext.Current.GetFolderSharing(parent.ParentId.Value);

                if (accessdescriptors.Any())
                {
                    return false;
                }

                parent = new FolderAction(parent.ParentId.Value).GetJsonFolder();

            }

            return true;
        }

        public virtual void RemoveUserAccess(Guid userId)
        {
            // Only direct grants are deleted; group copies are kept.
            List<Accessdescriptor> remove = GetAccessDescriptors().Where(x => x.User_Id != null && x.User_Id == userId && x.Group_Id == null).ToList();
            foreach (var item in remove)
            {
                StorageContext.Current.Connection.Delete(item);
            }
        }

        public List<JSONAccessDescriptor> GetUserAccess()
        {
            var accessdescriptors = GetAccessDescriptors().ToList();

            
            List<JSONAccessDescriptor> userdes = new List<JSONAccessDescriptor>();

            // The first row for each user wins, so a user with both a direct and a group row
            // appears once, in the order GetAccessDescriptors returns.
            HashSet<Guid> set = new HashSet<Guid>();

            // get shared users
            foreach (var item in accessdescriptors)
            {
                if (item.User_Id != null)
                {
                    if (!set.Contains(item.User_Id.Value))
                    {
                        userdes.Add((JSONAccessDescriptor)JsonConverterFactory.Instance.Convert(item));
                        set.Add(item.User_Id.Value);
                    }
                }
            }

            return userdes;
        }

        public List<JSONAccessDescriptor> GetUsersWithAccessNoOwner()
        {
            var accessdescriptors = GetAccessDescriptors().ToList();
            

            List<JSONAccessDescriptor> userdes = new List<JSONAccessDescriptor>();

            // get shared users
            foreach (var item in accessdescriptors)
            {
                // Member copies are skipped while group rows and direct rows are kept, so a group
                // appears once instead of once per member.
                if (item.Group_Id != null)
                {
                    if (item.User_Id != null)
                    {
                        continue;
                    }
                }
                userdes.Add((JSONAccessDescriptor)JsonConverterFactory.Instance.Convert(item));
            }

            return userdes;
        }

        public List<JSONAccessDescriptor> GetUsersWithAccess()
        {
            var userdes = GetUsersWithAccessNoOwner();

            var user = UserLogin.CurrentUser;

            // add the owner as well
            userdes.Add(new JSONAccessDescriptor()
            {
                Access = AccessType.Write,
                UserId = Item.User_Id,
                Name = user.Name,
                Email = user.Email
            });

            return userdes;
        }

        public bool IsShared()
        {
            // Shared here means the item is in a workspace, not that descriptor rows exist.
            if (Item.Workspace_Id != null)
            {
                return true;
            }
            return false;
        }

        public void RemoveAllSharing()
        {
            // Snapshot first, then every group row, member copy and direct row is deleted; the
            // workspace is left unchanged.
            foreach (var item in GetAccessDescriptors().ToList())
            {
                StorageContext.Current.Connection.Delete(item);
            }
        }
    }
}
