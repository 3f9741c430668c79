/*
 * Builds the JSON folder and file views that the logged-in user sees: a home view, the user's own
 * root listing, and the listing of one folder or of another user's shared items. Each method takes
 * the user from UserLogin.CurrentUser and reads storage through StorageContext. It converts models
 * with JsonConverterFactory. Lists add files through AddChildFile, which separates .mvdx documents
 * from other files. Users who share something with the current user appear as folders whose Id is
 * that user's Id, and GetFolderList handles such an id when Item is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OnlineBase;
using OnlineBase.Converter;
using OnlineBase.Model;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using WorkServer.JSON;
using LicenseBase.Db.Model;
using LicenseBase.Db.Action;
using StorageBase.JSON;
using LicenseBase.Security;
using StorageBase.Db;
using StorageBase.Db.LazyLoad;

namespace WorkServer.Db.Action
{
    public class FolderXmlAction : FolderAction
    {

        public FolderXmlAction(Guid folderid): base(folderid)
        {
        }

        /// <summary>
        /// Returns one "My Documents" folder with the user's Id and full access, holding their
        /// visible root folders and root files sorted by name. It adds one entry with no access for
        /// each other user whose workspace or file is shared with the current user.
        /// </summary>
        public static JSONHome GetHome()
        {
            LicenseBaseUser user = UserLogin.CurrentUser;

            JSONHome home = new JSONHome() { UserId = user.Id.ToString(), UserDisplayName = user.Name, UserEmail=user.Email };

            JSONFolder myfolders = new JSONFolder() { Id = user.Id, UserId = user.Id, OwnerName = user.Name, Access = AccessType.Full, Shared = false, Name = GetMyDocumentName() };
            home.Folders.Add(myfolders);
            foreach (var folder in StorageContext.Current.GetVisibleRootFoldersForUser(user.Id).OrderBy(x => x.Name))
            {
                JSONFolder childfolder=(JSONFolder)JsonConverterFactory.Instance.Convert((IModelBase)folder);
                myfolders.ChildFolders.Add(childfolder);
            }
            foreach (var file in StorageContext.Current.GetRootFilesForUser(user.Id).OrderBy(x => x.Name))
            {
                JSONFile childfile = (JSONFile)JsonConverterFactory.Instance.Convert((IModelBase)file);
                myfolders.ChildFiles.Add(childfile);
            }

            // Collects each owner once. A workspace share counts for the workspace owner and any
            // other share counts for the file owner; for example, two files and one workspace from
            // the same user add one entry.
            List<Guid> userstoadd = new List<Guid>();
            foreach(var access in StorageContext.Current.GetSharedWithUser(user.Id))
            {
                AccessdescriptorLazyLoaded accessdescriptor = new AccessdescriptorLazyLoaded(access);
                if (accessdescriptor.Workspace_Id.HasValue)
                {
                    if (!userstoadd.Contains(accessdescriptor.Workspace.User_Id))
                    {
                        userstoadd.Add(accessdescriptor.Workspace.User_Id);
                    }
                }
                else
                {
                    if (!userstoadd.Contains(accessdescriptor.File.User_Id))
                    {
                        userstoadd.Add(accessdescriptor.File.User_Id);
                    }
                }
            }

            foreach(var u in userstoadd)
            {
                DbUser otheruser = UserAction.Get(u);
                JSONFolder sharedfolder = new JSONFolder() { Id = otheruser.Id, UserId = otheruser.Id, OwnerName = otheruser.Name, Access = AccessType.None, Shared = false, Name = otheruser.Name };
                home.Folders.Add(sharedfolder);
            }


            return home;
        }

        /// <summary>
        /// Same root content as the My Documents folder in GetHome, but files go through
        /// AddChildFiles, so .mvdx files land in Documents rather than Files.
        /// </summary>
        public static JSONFolderList GetMyDocumentsFolderList()
        {
            LicenseBaseUser user = UserLogin.CurrentUser;



            JSONFolderList folderlist = new JSONFolderList() { Id = user.Id, Name = GetMyDocumentName(), UserId = user.Id, OwnerName = user.Name, Access = AccessType.Full };
            foreach (Folder folder in StorageContext.Current.GetVisibleRootFoldersForUser(user.Id).OrderBy(x => x.Name))
            {
                JSONFolder childfolder = (JSONFolder)JsonConverterFactory.Instance.Convert((IModelBase)folder);
                folderlist.Folders.Add(childfolder);
            }
            List<StorageBase.Db.Model.File> myfiles = StorageContext.Current.GetRootFilesForUser(user.Id).OrderBy(x => x.Name).ToList();
            AddChildFiles(folderlist, myfiles);
            return folderlist;
        }

        public static string GetMyDocumentName()
        {
            return "My Documents";
        }

        /// <summary>
        /// When Item is null, ItemId is used as a user id and the list holds only what that user
        /// shares with the current user; an unknown user id gives null.
        /// </summary>
        public JSONFolderList GetFolderList()
        {
            if (Item == null)
            {
                DbUser otherUser = UserAction.Get(base.ItemId);
                if (otherUser == null)
                {
                    return null;
                }

                LicenseBaseUser currentuser = UserLogin.CurrentUser;
                    JSONFolderList folderlist = new JSONFolderList() { Id = otherUser.Id, Name = otherUser.Name, UserId = otherUser.Id, OwnerName = otherUser.Name, Access = AccessType.None };

                    foreach (var access in StorageContext.Current.GetSharedWithUser(currentuser.Id))
                    {
                        AccessdescriptorLazyLoaded accessdesc = new AccessdescriptorLazyLoaded(access);
                        if (accessdesc.Workspace_Id.HasValue)
                        {
                            if (accessdesc.Workspace.User_Id == otherUser.Id)
                            {
                                JSONFolder subfolder = (JSONFolder)JsonConverterFactory.Instance.Convert((IModelBase)accessdesc.Workspace);
                                folderlist.Folders.Add(subfolder);
                            }
                        }
                        else
                        {
                            if (accessdesc.File.User_Id == otherUser.Id)
                            {
                                AddChildFile(folderlist, accessdesc.File);
                            }
                        }
                    }

                    return folderlist;

            }
            else
            {

                // For a real folder, the owner name comes from the current user when they own it,
                // otherwise from the folder's user, and access is computed for the current user.
                JSONFolderList folderlist = new JSONFolderList() { Id = base.ItemId, Name = Item.Name, UserId = Item.User_Id };
                if (UserLogin.CurrentUser.Id == Item.User_Id)
                {
                    folderlist.OwnerName = UserLogin.CurrentUser.Name;
                }
                else
                {
                    folderlist.OwnerName = this.Item.User.Name;
                }
                folderlist.Access = new FolderAction(Item).GetAccessForUser(UserLogin.CurrentUser.Id);
                foreach (var folder in Item.ChildFolders)
                {
                    JSONFolder childfolder = (JSONFolder)JsonConverterFactory.Instance.Convert((IModelBase)folder);
                    folderlist.Folders.Add(childfolder);
                }
                AddChildFiles(folderlist, Item.ChildFiles);
                return folderlist;
            }
        }

        protected static void AddChildFiles(JSONFolderList folderlist, IEnumerable<StorageBase.Db.Model.File> files)
        {
            foreach (var file in files)
            {
                AddChildFile(folderlist, file);
            }
        }

        protected static void AddChildFile(JSONFolderList folderlist, StorageBase.Db.Model.File file)
        {
            JSONFile json = (JSONFile)JsonConverterFactory.Instance.Convert((IModelBase)file);
            if (IsMvdx(file))
            {
                JSONMvdxDocument jsondoc = new JSONMvdxDocument(json);
                folderlist.Documents.Add(jsondoc);
            }
            else
            {
                folderlist.Files.Add(json);
            }
        }

        /// <summary>
        /// Binary files never count. Otherwise the name is compared after ToLower, so "Plan.MVDX"
        /// is a document while "plan.mvdx.bak" is a plain file.
        /// </summary>
        protected static bool IsMvdx(StorageBase.Db.Model.File file)
        {
            if (file.Binary)
            {
                return false;
            }
            if (file.Name.ToLower().EndsWith(".mvdx"))
            {
                return true;
            }
            return false;
        }

    }
}
