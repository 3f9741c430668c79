using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.JSON;
using WorkServer.Db.Action;
using WorkServer.Migration.JSON;
using OnlineBase;

namespace SharedWorkspace.Migration
{
    /// <summary>
    /// This class migrates a users content from one SharedWorkspace server to another. eg from AWS_SIN to AWS_NVA
    /// It migrates all file-objects from the users home folder and into a new temporary folder.
    /// For this it uses the REST-API.
    /// </summary>
    public class WorkspaceMigration
    {
        #region exceptions
        public class LoginFailed : Exception { }
        public class QuotaExceeded : Exception { }
        public class MigrationExist : Exception { }
        public class MigrationInProgress : Exception { }
        #endregion

        #region public delegates, properties and fields
        public delegate void HandlerDone(WorkspaceMigration miration);
        public event HandlerDone DoneEvent;
        
        public string UserName { get; protected set; }
        public int Files { get; protected set; }
        public int Folders { get; protected set; }
        public long Size { get; protected set; }
        public List<string> FailedCopy { get; protected set; }

        public const string MigrateFolderName = "17034D9E-048E-4B97-808F-FA7E512049D7";
        #endregion

        #region private fields
        private string OldUrl = "https://workspace.pelvilin.com/action/?action=";
        private string Password;
        private string UserId;
        private Guid RootFolderId;
        private JSONFolderV1 Home;
        private DbUser Me;
        private string foldername;
        #endregion

        #region public methods
        /// <summary>
        /// Create a new worker for a email and pasword
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        public WorkspaceMigration(string email, string password)
        {
            UserName = email;
            Password = password;
            FailedCopy = new List<string>();
            var migrationurl = Settings.GetSetting("MigrationUrl");
            if (migrationurl == null)
            {
                migrationurl = "https://workspace.pelvilin.com/";
            }
            if (!migrationurl.EndsWith("/"))
            {
                migrationurl += "/";
            }
            OldUrl = migrationurl + "action/?action=";
        }

        /// <summary>
        /// Start the migration of the users files
        /// This method starts a new thread which copies the files, which can happend in background. 
        /// </summary>
        public void Migrate()
        {
            if (!LoginOk())    //Get login status
            {
                throw new LoginFailed();
            }
            
            Me = UserLogin.CurrentUser.DbUser;  //Current user from login

            Home = GetHome(); //Get users home folder from NVA server

            //Calculate quota for migrated folder
            int files;
            int folders;
            long size;

            CalcQuota(Home, out files, out folders, out size);

            Files = files;
            Folders = folders;
            Size = size;

            if (!DocumentAction.SpaceForFile(Size))
            {
                throw new QuotaExceeded();
            }

            //Name of the folder where files are migrated to
            foldername = string.Format(Resources.Language.Resources.Migration_FolderName, UserName);
            if (FolderAction.ExceptionFolderAlreadyExist(foldername, null))
            {
                //There is already a migration folder
                throw new MigrationExist();
            }
            
            //Create a temporary folder
            try
            {
                //When this fails, it usually means that the temporary migration folder already exist
                JSONFolder folder = FolderAction.CreateNewFolder(MigrateFolderName, null, true);
                RootFolderId = folder.Id;
            }
            catch
            {
                throw new MigrationInProgress();
            }
                        
            //Start a background thread for copying the files
            Thread th = new Thread(DobackgroundCopy);
            th.Start();
        }
        #endregion

        #region private methods
        /// <summary>
        /// This method is executed in a background thread.
        /// First copy the home folders into the temporary folder.
        /// Then move the temporary folder to the destination and rename it.
        /// </summary>
        private void DobackgroundCopy()
        {
            using (new UserLogin.Scope(Me))
            {
                //Copy each file and folder from home to the new folder
                CopyFolder(Home.ChildFolders.First(), RootFolderId);

                var actionFolder = new FolderAction(RootFolderId) {Hidden = false};
                //Rename the SharedWorkspace-Start folder
                actionFolder.Rename(foldername);
                
                if (DoneEvent != null)
                {
                    DoneEvent(this);
                }
            }
        }

        /// <summary>
        /// Recursiv called method to copy a folder.
        /// </summary>
        /// <param name="folder">Folder to copy</param>
        /// <param name="destfolderid">Destination folder id</param>
        private void CopyFolder(JSONFolderV1 folder, Guid destfolderid)
        {
            //Copy all sub-folders and its contents
            foreach (JSONFolderV1 subfolder in folder.ChildFolders)
            {
                JSONFolder newfolder;
                try
                {
                    newfolder = FolderAction.CreateNewFolder(subfolder.Name, destfolderid, false);
                }
                catch (Exception)
                {
                    //Cannot create destination folder
                    //Save this information for user information
                    FailedCopy.Add(GetFolderPath(subfolder.Id));
                    continue;
                }
                CopyFolder(subfolder, newfolder.Id);
            }

            //Copy all the files in the folder
            foreach (JSONFileV1 file in folder.ChildFiles)
            {
                try
                {
                    using (var scope = new StorageTransactionScope())
                    {
                        //Get file content from the old server
                        using (var response = DoActionGetResponse("downloadfile", "fileid=" + file.Id))
                        {
                            using (var stream = response.GetResponseStream())
                            {
                                //Make a new file for the content to be inserted
                                var jsonFile = FileAction.CreateNewFile(file.Name, destfolderid, file.Binary, Me, false, true);
                                var action = new FileIOAction(jsonFile.Id);
                                //Insert the content in the right format
                                if (file.Binary)
                                {
                                    //Binary: write stream directyl into file
                                    using (var w = action.GetWriteStream())
                                    {
                                        stream.CopyTo(w);
                                    }
                                }
                                else
                                {
                                    //MindMap: inspext content and use the right parser (V1 or V2-flate)
                                    action.CreatePartsMvdxStream(stream, ConvertToFlatXml.MindViewConvertMode.convertversion6AndNewer);
                                }
                            }
                        }
                        scope.Complete();
                    }
                    
                    
                }
                catch (Exception)
                {
                    //Fail to copy file
                    //Save information for user
                    FailedCopy.Add(GetFilePath(file));
                }                
            }
        }

        /// <summary>
        /// Check if users login i OK with NVA server. Used for login-check-credentials
        /// </summary>
        /// <returns>Login OK</returns>
        public bool LoginOk()
        {
            try
            {
                DoAction("userme");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Get folder path of a folder with id
        /// </summary>
        /// <param name="id">folder id</param>
        /// <returns>Folder path</returns>
        protected string GetFolderPath(string id, JSONFolderV1 parent = null, string parentpath = "")
        {
            if (parent == null) parent = Home;
            var folder = parent.ChildFolders.FirstOrDefault(x => x.Id == id);
            if (folder != null) return parentpath + folder.Name + "/";
            foreach (var subfolder in parent.ChildFolders)
            {
                var path = GetFolderPath(id, subfolder, parentpath + subfolder.Name + "/");
                if (path != null) return path;
            }
            return null;
        }

        protected string GetFilePath(JSONFileV1 file)
        {
            string path = "";
            if (file.ParentId != null && file.ParentId != "")
            {
                path = GetFolderPath(file.ParentId);
            }
            return path + file.Name;
        }
        #endregion

        #region private utility methods
        /// <summary>
        /// Get a users home folder. Calls folderhome and reads its content.
        /// </summary>
        /// <returns></returns>
        protected JSONFolderV1 GetHome()
        {
            try
            {
                string content = DoAction("home");

                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.LoadXml(content);
                UserId = xml.DocumentElement.Attributes["userid"].Value;
                
                var folder = new JSONFolderV1();
                folder.UserId = UserId;
                ProcessChildren(xml.DocumentElement, folder);
                FillFolder(folder);
                return folder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parse folder in xml document to a folder object.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected JSONFolderV1 ParseFolder(XmlNode node)
        {
            XmlSerializer ser = new XmlSerializer(typeof (JSONFolderV1));
            using (var stringReader = new StringReader(node.OuterXml))
            {
                var folder = ser.Deserialize(stringReader) as JSONFolderV1;
                ProcessChildren(node, folder);
                return folder;
            }
        }

        /// <summary>
        /// Parse file in xml docuemtn to a file object
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected JSONFileV1 ParseFile(XmlNode node)
        {
            //Rename document nodes to file because of bad xml
            XmlSerializer ser = new XmlSerializer(typeof (JSONFileV1));
            using (StringReader stringReader = new StringReader(node.OuterXml.Replace("<document", "<file").Replace("</document>", "</file>")))
            {
                var file = ser.Deserialize(stringReader) as JSONFileV1;
                return file;
            }
        }

        /// <summary>
        /// Process all xml nodes children in folder
        /// </summary>
        /// <param name="node"></param>
        /// <param name="folder"></param>
        protected void ProcessChildren(XmlNode node, JSONFolderV1 folder)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "folder": //Sub folder
                        {
                            var childFolder = ParseFolder(child);
                            if (childFolder.UserId == null)
                            {
                                //Due to a bug in old server, sometimes the userid is missing.
                                childFolder.UserId = UserId;
                            }
                            if (childFolder.UserId != UserId)
                            {
                                //Folder is not users
                                continue;
                            }
                            folder.ChildFolders.Add(childFolder);
                        }
                        break;
                    case "file": //Normal file
                        {
                            var childFile = ParseFile(child);
                            if (childFile.UserId == null)
                            {
                                //Due to a bug in old server, sometimes the userid is missing
                                childFile.UserId = UserId;
                            }
                            if (childFile.UserId != UserId)
                            {
                                //File is not users
                                continue;
                            }
                            folder.ChildFiles.Add(childFile);
                        }
                        break;
                    case "document": //Mindmap
                        {
                            var childDocument = ParseFile(child);
                            childDocument.Binary = false; //Correct binary false for mindmaps
                            if (childDocument.UserId == null)
                            {
                                //Due to a bug in old server, sometimes the userid is missing
                                childDocument.UserId = UserId;
                            }
                            if (childDocument.UserId == UserId)
                            {
                                //Add file only if user is owner
                                folder.ChildFiles.Add(childDocument);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Fill in folders recursivly. It makes a call to the folder content for each folder. Therefore it can take some time.
        /// </summary>
        /// <param name="folder"></param>
        protected void FillFolder(JSONFolderV1 folder)
        {
            foreach (JSONFolderV1 childFolder in folder.ChildFolders)
            {
                JSONFolderV1 folderList = GetFolderList(childFolder.Id);
                childFolder.ChildFiles = folderList.ChildFiles;
                childFolder.ChildFolders = folderList.ChildFolders;
                FillFolder(childFolder);
            }
        }

        /// <summary>
        /// Get content of a folder from folder id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private JSONFolderV1 GetFolderList(string id)
        {
            string content = DoAction("folderlist", "folderid=" + id);
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.LoadXml(content);
            var folder = new JSONFolderV1();
            ProcessChildren(xml.DocumentElement, folder);
            FillFolder(folder);
            return folder;
        }

        /// <summary>
        /// Calculate quota from all files in folder and its children
        /// </summary>
        /// <param name="home"></param>
        /// <param name="files"></param>
        /// <param name="folders"></param>
        /// <param name="size"></param>
        protected void CalcQuota(JSONFolderV1 home, out int files, out int folders, out long size)
        {
            files = 0;
            folders = 0;
            size = 0;
            foreach (var file in home.ChildFiles)
            {
                size += file.Size;
                files++;
            }
            foreach (var folder in home.ChildFolders)
            {
                folders++;
                int subfiles;
                int subfolders;
                long subsize;
                CalcQuota(folder, out subfiles, out subfolders, out subsize);
                files += subfiles;
                folders += subfolders;
                size += subsize;
            }
        }

        /// <summary>
        /// Set auth header in http request
        /// </summary>
        /// <param name="request"></param>
        /// <param name="userName"></param>
        /// <param name="userPassword"></param>
        protected void SetBasicAuthHeader(WebRequest request, String userName, String userPassword)
        {
            string authInfo = userName + ":" + userPassword;
            authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));
            request.Headers["Authorization"] = "Basic " + authInfo;
        }

        /// <summary>
        /// Send a request to the API
        /// When exception is thrown, check if login is OK.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="param">URL formated parameters: a=b&c=d</param>
        /// <param name="verb">HTTP verb</param>
        /// <returns></returns>
        public HttpWebResponse DoActionGetResponse(string action, string param = "", string verb = "GET")
        {
            var url = OldUrl + action;
            if (param != "") url += "&" + param;

            var request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = verb;
            request.ContentLength = 0;
            SetBasicAuthHeader(request, UserName, Password);

            return (HttpWebResponse) request.GetResponse();
        }

        /// <summary>
        /// Send a request to the API
        /// When exception is thrown, check if login is OK.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="param">URL formated parameters: a=b&c=d</param>
        /// <param name="verb">HTTP verb</param>
        /// <returns></returns>
        public string DoAction(string action, string param = "", string verb = "GET")
        {
            using (var response = DoActionGetResponse(action, param, verb))
            {
                using (var stream = response.GetResponseStream())
                {
                    return StreamToString(stream);
                }
            }
        }

        /// <summary>
        /// Convert stream to string
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        protected string StreamToString(Stream stream)
        {
            using (var sr = new StreamReader(stream))
            {
                return sr.ReadToEnd();
            }
        }
        #endregion
    }
}
