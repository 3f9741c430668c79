/*
 * Runs hand-written SQL through Dapper on the storage database, one class method per query or
 * update. Each thread keeps its own context, reached through Current and dropped with
 * ResetConnection, both passing the same key and thread-static field to the base class. File,
 * folder and access-descriptor reads pass a WHERE fragment to a private helper that adds the
 * SELECT. Values always travel as Dapper parameters in an anonymous object. Multi-step deletes
 * remove dependent rows before the rows they depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OnlineBase.Db;
using StorageBase.Db.Model;

namespace StorageBase.Db
{
    /// <summary>
    /// Database context for files, folders, parts, sharing, groups, tasks, storages and open
    /// documents, one per thread (or request), using the StorageConnection connection string.
    /// "Mind maps" are the files that are not binary.
    /// </summary>
    public class StorageContext : DatabaseBase<StorageContext>
    {
        /// <summary>
        /// Public and not readonly, so a new value takes effect for contexts built afterwards
        /// through the parameterless constructor, including the one Current creates.
        /// </summary>
        public static string ConnectionStringName = "name=StorageConnection";

        /// <summary>
        /// With ThreadStatic each thread sees its own field, starting null, so contexts are not
        /// shared across threads.
        /// </summary>
        [ThreadStatic]
        private static StorageContext _current;

        /// <summary>
        /// The base class receives the key, this thread's field by reference, and a factory that
        /// builds a context with the default connection string.
        /// </summary>
        public static StorageContext Current => GetCurrent("_StorageDBContext", ref _current, () => { return new StorageContext(); });

        public static void ResetConnection()
        {
            // The key and field must match those used by Current, or the reset would act on a
            // different stored context.
            ResetConnection("_StorageDBContext", ref _current);
        }

        public StorageContext() : this(ConnectionStringName) { }

        public StorageContext(string nameOrConnectionString) : base(nameOrConnectionString) { }

        private IEnumerable<File> Files(string where, object args) => Connection.Query<File>("SELECT * FROM [Files] WHERE " + where, args);
        private IEnumerable<Folder> Folders(string where, object args) => Connection.Query<Folder>("SELECT * FROM [Folders] WHERE " + where, args);
        private IEnumerable<Accessdescriptor> Access(string where, object args) => Connection.Query<Accessdescriptor>("SELECT * FROM [Accessdescriptors] WHERE " + where, args);
        /// <summary>
        /// Dapper's affected-row count is discarded, so an update that matches no row passes
        /// silently.
        /// </summary>
        private void Exec(string sql, object args) => Connection.Execute(sql, args);

        #region Parts
        public IEnumerable<Part> GetPartsForFile(Guid fileId) => Connection.Query<Part>("SELECT * FROM [Parts] WHERE [File_Id]=@fileId", new { fileId });

        /// <summary>
        /// Only Revision and Size are written; the part's other columns keep their stored values.
        /// </summary>
        public void PartUpdateRevSize(Part part) => Exec("UPDATE [Parts] SET [Revision]=@Revision, [Size]=@Size WHERE [Id]=@Id", new { part.Id, part.Revision, part.Size });
        #endregion

        #region Files
        /// <summary>
        /// SQL "= NULL" matches nothing, so a missing folder id switches to IS NULL to find root
        /// files. Without ORDER BY, duplicate names return whichever row comes first.
        /// </summary>
        public File GetFileByName(Guid userid, string name, Guid? folderid) =>
            Files("[User_Id]=@userid AND [Name]=@name AND " + (folderid.HasValue ? "[Parent_Id]=@folderid" : "[Parent_Id] IS NULL"), new { userid, name, folderid }).FirstOrDefault();

        public IEnumerable<File> GetChildFiles(Guid folderId) => Files("[Parent_Id]=@folderId", new { folderId });
        public IEnumerable<File> GetRootFilesForUser(Guid userid) => Files("[User_Id]=@userid AND [Parent_Id] IS NULL", new { userid });
        public IEnumerable<File> GetVisibleRootFilesForUser(Guid userid) => Files("[User_Id]=@userid AND [Parent_Id] IS NULL AND [Hidden]=0", new { userid });
        public IEnumerable<File> GetFilesByUser(Guid userid) => Files("[User_Id]=@userid", new { userid });
        public IEnumerable<File> GetNonHiddenFiles(Guid userid) => Files("[User_Id]=@userid AND [Hidden]=0", new { userid });
        public IEnumerable<File> GetHiddenFiles() => Files("[Hidden]=1", null);
        /// <summary>
        /// Non-binary files are the mind maps, per the class summary.
        /// </summary>
        public IEnumerable<File> GetMVDXFiles(Guid userid) => Files("[User_Id]=@userid AND [Binary]=0", new { userid });
        public IEnumerable<File> GetNonMindmapFilesByUser(Guid userid) => Files("[User_Id]=@userid AND [Binary]=1", new { userid });

        /// <summary>
        /// The user's mind maps except the newest <paramref name="keep"/>, oldest last modified
        /// first.
        /// </summary>
        public IEnumerable<File> GetOldestModifyDateMindmapsByUser(Guid userid, int keep) =>
            GetMVDXFiles(userid).OrderByDescending(f => f.ModifyDate).Skip(keep).Reverse().ToList();

        /// <summary>
        /// COALESCE turns the NULL sum of a user with no files into 0, which
        /// ExecuteScalar&lt;long&gt; can convert.
        /// </summary>
        public long GetUsedStorage(Guid userid) => Connection.ExecuteScalar<long>("SELECT COALESCE(SUM([Size]),0) FROM [Files] WHERE [User_Id]=@userid", new { userid });
        /// <summary>
        /// Integer division truncates to whole MiB: 3,145,727 bytes / 1,048,576 gives 2, not 3.
        /// </summary>
        public int GetUserStorageUsage(Guid userId) => (int)(GetUsedStorage(userId) / (1024 * 1024));
        public int GetUserFileCount(Guid userId) => Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [Files] WHERE [User_Id]=@userId", new { userId });
        public int GetVisibleFileCount(Guid userid) => Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [Files] WHERE [User_Id]=@userid AND [Hidden]=0", new { userid });
        public int GetVisibleMindmapFileCount(Guid userid) => Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [Files] WHERE [User_Id]=@userid AND [Hidden]=0 AND [Binary]=0", new { userid });

        /// <summary>
        /// Passing null stores NULL, the same unset state that UserFilesUpdateShared writes for all
        /// of a user's files.
        /// </summary>
        public void FileUpdateShared(Guid id, bool? shared) => Exec("UPDATE [Files] SET [Shared]=@shared WHERE [Id]=@id", new { id, shared });
        public void FileUpdateModifiedByUser(Guid id, string name) => Exec("UPDATE [Files] SET [ModifyByUser]=@name WHERE [Id]=@id", new { id, name });
        /// <summary>
        /// Matches on ModifyByUserId, not owner, so it rewrites the stored name on every file the
        /// user last modified, whoever owns it.
        /// </summary>
        public void FilesUpdateModifiedByUserName(Guid userid, string name) => Exec("UPDATE [Files] SET [ModifyByUser]=@name WHERE [ModifyByUserId]=@userid", new { userid, name });

        /// <summary>
        /// All five columns are overwritten from the object, so it must carry every value, not just
        /// the changed ones.
        /// </summary>
        public void FileUpdateRevSize(File file) =>
            Exec("UPDATE [Files] SET [Revision]=@Revision, [Size]=@Size, [ModifyDate]=@ModifyDate, [ModifyByUserId]=@ModifyByUserId, [ModifyByUser]=@ModifyByUser WHERE [Id]=@Id",
                new { file.Id, file.Revision, file.Size, file.ModifyDate, file.ModifyByUserId, file.ModifyByUser });

        /// <summary>
        /// Sets the file's size to the sum of its parts.
        /// </summary>
        public void UpdateFileSize(Guid fileId) => Exec("UPDATE [Files] SET [Size]=(SELECT COALESCE(SUM([Size]),0) FROM [Parts] WHERE [File_Id]=@fileId) WHERE [Id]=@fileId", new { fileId });

        /// <summary>
        /// Clears Disabled on all the user's files, while DisableAllFilesForUser sets it only on
        /// non-binary ones.
        /// </summary>
        public void EnableFilesForUser(Guid userid) => Exec("UPDATE [Files] SET [Disabled]=0 WHERE [User_Id]=@userid", new { userid });
        public void DisableAllFilesForUser(Guid userid) => Exec("UPDATE [Files] SET [Disabled]=1 WHERE [User_Id]=@userid AND [Binary]=0", new { userid });
        public void DisableFilesForUser(Guid userid) => DisableAllFilesForUser(userid);

        /// <summary>
        /// Clears the shared flag of the user's files, so it is worked out again on next read.
        /// </summary>
        public void UserFilesUpdateShared(Guid userId) => Exec("UPDATE [Files] SET [Shared]=NULL WHERE [User_Id]=@userId", new { userId });
        #endregion

        #region Folders
        /// <summary>
        /// Same null handling as GetFileByName: no parent id means a root folder.
        /// </summary>
        public Folder GetFolderByName(string name, Guid? parentid, Guid userid) =>
            Folders("[User_Id]=@userid AND [Name]=@name AND " + (parentid.HasValue ? "[Parent_Id]=@parentid" : "[Parent_Id] IS NULL"), new { userid, name, parentid }).FirstOrDefault();

        public IEnumerable<Folder> GetChildFolders(Guid folderId) => Folders("[Parent_Id]=@folderId", new { folderId });
        public IEnumerable<Folder> GetRootFoldersForUser(Guid userid) => Folders("[User_Id]=@userid AND [Parent_Id] IS NULL", new { userid });
        public IEnumerable<Folder> GetVisibleRootFoldersForUser(Guid userid) => Folders("[User_Id]=@userid AND [Parent_Id] IS NULL AND [Hidden]=0", new { userid });
        /// <summary>
        /// Nothing marks the recycle bin but its name; it is any root folder of the user with that
        /// name.
        /// </summary>
        public Folder GetRecycleBin(Guid userid, string name) => GetFolderByName(name, null, userid);
        /// <summary>
        /// Guid.Empty when the user has no root folder named "public maps".
        /// </summary>
        public Guid GetPublicMapsFolderId(Guid userid) => GetFolderByName("public maps", null, userid)?.Id ?? Guid.Empty;

        /// <summary>
        /// Names starting with <paramref name="name"/> among the user's root folders, sorted.
        /// </summary>
        public IEnumerable<string> GetFoldersByNameLikeNoParent(string name, Guid userid) =>
            Connection.Query<string>("SELECT [Name] FROM [Folders] WHERE [User_Id]=@userid AND [Parent_Id] IS NULL AND [Name] LIKE @pattern ORDER BY [Name]", new { userid, pattern = name + "%" });

        /// <summary>
        /// A null parentid compares with NULL and matches no row; root folders go through
        /// GetFoldersByNameLikeNoParent. As in every LIKE here, % and _ inside name act as
        /// wildcards.
        /// </summary>
        public IEnumerable<string> GetFoldersByNameLike(string name, Guid? parentid) =>
            Connection.Query<string>("SELECT [Name] FROM [Folders] WHERE [Parent_Id]=@parentid AND [Name] LIKE @pattern ORDER BY [Name]", new { parentid, pattern = name + "%" });

        public void FolderUpdateShared(Guid id, bool? shared) => Exec("UPDATE [Folders] SET [Shared]=@shared WHERE [Id]=@id", new { id, shared });
        public void UserFoldersUpdateShared(Guid userId) => Exec("UPDATE [Folders] SET [Shared]=NULL WHERE [User_Id]=@userId", new { userId });
        public void DeleteFoldersByUser(Guid userid) => Exec("DELETE FROM [Folders] WHERE [User_Id]=@userid", new { userid });
        #endregion

        #region Access descriptors
        public IEnumerable<Accessdescriptor> GetAccessDescriptorsForFile(Guid fileid) => Access("[File_Id]=@fileid", new { fileid });
        /// <summary>
        /// Folder grants are stored in the Workspace_Id column, not in a folder id column.
        /// </summary>
        public IEnumerable<Accessdescriptor> GetAccessDescriptorsForFolder(Guid folderid) => Access("[Workspace_Id]=@folderid", new { folderid });
        public IEnumerable<Accessdescriptor> GetFolderSharing(Guid folderid) => GetAccessDescriptorsForFolder(folderid);
        public IEnumerable<Accessdescriptor> GetAccessDescriptorsForFileAndUser(Guid fileid, Guid userid) => Access("[File_Id]=@fileid AND [User_Id]=@userid", new { fileid, userid });
        public IEnumerable<Accessdescriptor> GetAccessDescriptorsForFolderAndUser(Guid folderid, Guid userid) => Access("[Workspace_Id]=@folderid AND [User_Id]=@userid", new { folderid, userid });

        /// <summary>
        /// The group's own rows, not the copies made for each member.
        /// </summary>
        public IEnumerable<Accessdescriptor> GetAccessDescriptorsForGroup(Guid groupid) => Access("[Group_Id]=@groupid AND [User_Id] IS NULL", new { groupid });

        /// <summary>
        /// Returns every row naming the user, direct grants and the per-member copies of group
        /// grants alike.
        /// </summary>
        public IEnumerable<Accessdescriptor> GetSharedWithUser(Guid userid) => Access("[User_Id]=@userid", new { userid });
        /// <summary>
        /// Same query and same rows as GetSharedWithUser.
        /// </summary>
        public IEnumerable<Accessdescriptor> GetSharedWithUserOnly(Guid userid) => GetSharedWithUser(userid);

        public void DeleteAccessDescriptorsForFile(Guid fileid) => Exec("DELETE FROM [Accessdescriptors] WHERE [File_Id]=@fileid", new { fileid });
        public void DeleteAccessDescriptorsForFolder(Guid folderid) => Exec("DELETE FROM [Accessdescriptors] WHERE [Workspace_Id]=@folderid", new { folderid });
        public void DeleteAccessDescriptorsForUser(Guid userid) => Exec("DELETE FROM [Accessdescriptors] WHERE [User_Id]=@userid", new { userid });
        public void DeleteUsersAccessDescriptors(Guid userid) => DeleteAccessDescriptorsForUser(userid);
        /// <summary>
        /// The subquery picks the owner's files, so it drops grants to anyone on them, not grants
        /// held by the user.
        /// </summary>
        public void DeleteAccessDescriptorForUsersFiles(Guid userid) => Exec("DELETE FROM [Accessdescriptors] WHERE [File_Id] IN (SELECT [Id] FROM [Files] WHERE [User_Id]=@userid)", new { userid });
        public void DeleteAccessDescriptorsForUsersFolders(Guid userid) => Exec("DELETE FROM [Accessdescriptors] WHERE [Workspace_Id] IN (SELECT [Id] FROM [Folders] WHERE [User_Id]=@userid)", new { userid });
        /// <summary>
        /// The group's own rows have a null User_Id, so only this member's copies go.
        /// </summary>
        public void DeleteAccessDescriptorsForUserInGroup(Guid groupid, Guid userid) => Exec("DELETE FROM [Accessdescriptors] WHERE [Group_Id]=@groupid AND [User_Id]=@userid", new { groupid, userid });

        /// <summary>
        /// Removes what the owner shared with the user, files and workspaces.
        /// </summary>
        public void DeleteAccessDescriptorsByUserForUser(Guid userId, Guid ownerId) =>
            Exec("DELETE FROM [Accessdescriptors] WHERE [User_Id]=@userId AND ([File_Id] IN (SELECT [Id] FROM [Files] WHERE [User_Id]=@ownerId) OR [Workspace_Id] IN (SELECT [Id] FROM [Folders] WHERE [User_Id]=@ownerId))", new { userId, ownerId });

        /// <summary>
        /// Clears the shared flag of the items shared with the user, so it is worked out again.
        /// </summary>
        public void UserUpdateAccessOnSharedForUser(Guid userId)
        {
            // File and folder grants sit in separate columns, so each table needs its own update;
            // rows lacking that column give NULL, which IN never matches.
            Exec("UPDATE [Files] SET [Shared]=NULL WHERE [Id] IN (SELECT [File_Id] FROM [Accessdescriptors] WHERE [User_Id]=@userId)", new { userId });
            Exec("UPDATE [Folders] SET [Shared]=NULL WHERE [Id] IN (SELECT [Workspace_Id] FROM [Accessdescriptors] WHERE [User_Id]=@userId)", new { userId });
        }
        #endregion

        #region Groups
        /// <summary>
        /// Dapper maps the single User_Id column straight to Guid, one value per membership.
        /// </summary>
        public IEnumerable<Guid> GetGroupUserIds(Guid groupid) => Connection.Query<Guid>("SELECT [User_Id] FROM [GroupUsers] WHERE [Group_Id]=@groupid", new { groupid });
        public Group GetGroupByName(string name, Guid customerid) => Connection.Query<Group>("SELECT * FROM [Groups] WHERE [Customer_Id]=@customerid AND [Name]=@name", new { name, customerid }).FirstOrDefault();
        public IEnumerable<Group> GetGroupsForCustomer(Guid customerid) => Connection.Query<Group>("SELECT * FROM [Groups] WHERE [Customer_Id]=@customerid", new { customerid });
        public IEnumerable<string> GetGroupsByNameLike(string name, Guid customerid) =>
            Connection.Query<string>("SELECT [Name] FROM [Groups] WHERE [Customer_Id]=@customerid AND [Name] LIKE @pattern ORDER BY [Name]", new { customerid, pattern = name + "%" });

        public void DeleteGroupsByCustomer(Guid customerid)
        {
            // Memberships go first, so no GroupUsers row is left referring to a removed group.
            Exec("DELETE FROM [GroupUsers] WHERE [Group_Id] IN (SELECT [Id] FROM [Groups] WHERE [Customer_Id]=@customerid)", new { customerid });
            Exec("DELETE FROM [Groups] WHERE [Customer_Id]=@customerid", new { customerid });
        }

        /// <summary>
        /// Removes only the membership; group grants copied to the user stay until
        /// DeleteAccessDescriptorsForUserInGroup.
        /// </summary>
        public void DeleteUserGromGroup(Guid groupid, Guid userid) => Exec("DELETE FROM [GroupUsers] WHERE [Group_Id]=@groupid AND [User_Id]=@userid", new { groupid, userid });

        /// <summary>
        /// Removes the memberships and the access the user had through groups.
        /// </summary>
        public void RemoveUserFromAllGroups(Guid userid)
        {
            // The membership rows go first, with no condition on a group.
            Exec("DELETE FROM [GroupUsers] WHERE [User_Id]=@userid", new { userid });
            // Only grants with a Group_Id are removed, so the user's direct shares remain.
            Exec("DELETE FROM [Accessdescriptors] WHERE [User_Id]=@userid AND [Group_Id] IS NOT NULL", new { userid });
        }
        #endregion

        #region Tasks
        public IEnumerable<MWTask> GetTasksOnFile(Guid fileid) => Connection.Query<MWTask>("SELECT * FROM [MWTasks] WHERE [File_Id]=@fileid", new { fileid });
        /// <summary>
        /// Tasks are reached through TaskUsers, so a task with no assignment row for this user id
        /// is not returned.
        /// </summary>
        public IEnumerable<MWTask> GetTasksForUser(Guid userid) => Connection.Query<MWTask>("SELECT * FROM [MWTasks] WHERE [Id] IN (SELECT [Task_Id] FROM [TaskUsers] WHERE [User_Id]=@userid)", new { userid });
        /// <summary>
        /// Matches assignments by Email, not User_Id, and keeps only active tasks.
        /// </summary>
        public IEnumerable<MWTask> GetActiveTasksForUser(string email) => Connection.Query<MWTask>("SELECT * FROM [MWTasks] WHERE [IsActive]=1 AND [Id] IN (SELECT [Task_Id] FROM [TaskUsers] WHERE [Email]=@email)", new { email });
        public IEnumerable<TaskUser> GetTaskUsers(Guid taskid) => Connection.Query<TaskUser>("SELECT * FROM [TaskUsers] WHERE [Task_Id]=@taskid", new { taskid });

        public void DeleteAllTasksOnFile(Guid fileid)
        {
            // Assignments go first because they are found through the MWTasks rows; deleting the
            // tasks first would empty the subquery and leave the TaskUsers rows behind.
            Exec("DELETE FROM [TaskUsers] WHERE [Task_Id] IN (SELECT [Id] FROM [MWTasks] WHERE [File_Id]=@fileid)", new { fileid });
            Exec("DELETE FROM [MWTasks] WHERE [File_Id]=@fileid", new { fileid });
        }
        #endregion

        #region Storages and open documents
        public IEnumerable<Storage> GetAllStorages() => Connection.Query<Storage>("SELECT * FROM [Storages]");
        public IEnumerable<OpenDocument> GetAllOpenDocuments() => Connection.Query<OpenDocument>("SELECT * FROM [OpenDocuments]");
        /// <summary>
        /// Documents are picked through the Workspace_Id of their files; the OpenDocuments table
        /// itself has no workspace column.
        /// </summary>
        public IEnumerable<OpenDocument> GetAllOpenDocumentsInWorkspace(Guid workspaceid) =>
            Connection.Query<OpenDocument>("SELECT * FROM [OpenDocuments] WHERE [File_Id] IN (SELECT [Id] FROM [Files] WHERE [Workspace_Id]=@workspaceid)", new { workspaceid });
        #endregion
    }
}
