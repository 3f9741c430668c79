/*
 * Models one folder's bundle config: a list of named entries with include, exclude and ordered
 * file lists, plus the order of subfolders. Load parses the XML, lowercasing every name so later
 * lookups compare against lowercased disk names, and then runs FixContent unless KeepAsIs is set.
 * FixContent reconciles the model with the folder on disk: it drops missing or unwanted ordered
 * files, appends new files and new subfolders, and sets Dirty whenever it changes anything.
 * AddToDictionary exports ordered files per bundle name, and Save writes the model back only while
 * Dirty is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Diagnostics;

namespace WebSiteBase
{
    public class BundleXml
    {
        public string Path { get; set; }
        public bool ExcludeSubFolders { get; set; }
        /// <summary>
        /// Starts true in the constructor so a newly built model gets saved. Load clears it, so a
        /// loaded file is rewritten only after FixContent changes something.
        /// </summary>
        protected bool Dirty { get; set; }
        /// <summary>
        /// When true, Load skips FixContent and FixContent adds no default entry.
        /// </summary>
        public bool KeepAsIs { get; set; }
        /// <summary>
        /// Lowercased subfolder names, in the order CollectFiles visits them.
        /// </summary>
        public List<string> OrderFolders { get; set; }
        public string SearchFilter { get; set; }
        /// <summary>
        /// Filled by DeleteUnusedJs with output files, and their .map files, that have no source
        /// file and are not named in any entry; nothing in this class deletes them.
        /// </summary>
        public List<string> Deletelist = new List<string>();

        private string associatedextension { get; set; }
        public string DefaultBundleName { get; set; }
        protected List<BundleConfigEntry> Entries { get; set; }

        #region Save/Load Xml
        public BundleXml(string searchFilter, string associatedextension)
        {
            this.SearchFilter = searchFilter;
            Dirty = true;
            this.Entries = new List<BundleConfigEntry>();
            this.OrderFolders = new List<string>();
            this.associatedextension = associatedextension;
        }
        public void Load(string path)
        {
            this.Dirty = false;
            this.Path = path;
            XmlDocument doc = new XmlDocument();
            // Clearing the resolver stops the parser from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(Path);
            XmlElement docRoot = doc.DocumentElement;
            // Only the exact value "1" turns the flag on; a missing attribute or any other value
            // leaves it false.
            this.ExcludeSubFolders = docRoot.HasAttribute("excludesubfolders") && doc.DocumentElement.GetAttribute("excludesubfolders") == "1";
            foreach (XmlNode child in docRoot.ChildNodes)
            {
                XmlElement node = child as XmlElement;
                if (node == null)
                {
                    continue;
                }
                // Elements other than autobundle and orderfolders are ignored. Below them,
                // comments and children other than file or folder are skipped as well.
                if (node.Name == "autobundle")
                {
                    BundleConfigEntry BundleEntry = new BundleConfigEntry(node.GetAttribute("name"));

                    // Entries keep document order, which is the order in which AddToDictionary
                    // merges them.
                    this.Entries.Add(BundleEntry);
                    foreach (XmlNode n in node.ChildNodes)
                    {
                        if (n.Name == "include")
                        {
                            foreach (XmlNode file in n.ChildNodes)
                            {
                                if (file.NodeType != XmlNodeType.Comment)
                                {
                                    if (file.Name == "file")
                                    {
                                        // Names are lowercased here so the Contains checks in
                                        // FixContent compare against lowercased disk names.
                                        BundleEntry.IncludeFiles.Add(file.InnerText.ToLower());
                                    }
                                }
                            }
                        }
                        else if (n.Name == "exclude")
                        {
                            foreach (XmlNode file in n.ChildNodes)
                            {
                                if (file.NodeType != XmlNodeType.Comment)
                                {
                                    if (file.Name == "file")
                                    {
                                        BundleEntry.ExcludeFiles.Add(file.InnerXml.ToLower());
                                    }
                                }
                            }
                        }
                        else if (n.Name == "orderfiles")
                        {
                            foreach (XmlNode file in n.ChildNodes)
                            {
                                if (file.NodeType != XmlNodeType.Comment)
                                {
                                    if (file.Name == "file")
                                    {
                                        BundleEntry.OrderFiles.Add(file.InnerText.ToLower());
                                    }
                                }
                            }
                        }
                    }

                }
                else if (node.Name == "orderfolders")
                {
                    foreach (XmlNode file in node.ChildNodes)
                    {
                        if (file.NodeType != XmlNodeType.Comment && file.Name == "folder")
                        {
                            this.OrderFolders.Add(file.InnerText.ToLower());
                        }
                    }
                }
            }
            // The caller sets KeepAsIs before calling Load, because the choice to reconcile is
            // made here.
            if (!KeepAsIs)
            {
                FixContent();
            }
        }
        #endregion

        #region Fix Content

        /// <summary>
        /// Needs Path to be set. It reads only the config's own folder, not its subfolders.
        /// </summary>
        public void FixContent()
        {
            // Lowercase file names, without directory, of the source files that have the
            // associated extension.
            List<string> tsfiles = new List<string>();
            string path = System.IO.Path.GetDirectoryName(this.Path);
            foreach (string file in Directory.EnumerateFiles(path, "*" + this.associatedextension))
            {
                tsfiles.Add(System.IO.Path.GetFileName(file.ToLower()));
            }
            // Runs before a default entry can be added, so it sees only the loaded include and
            // exclude lists.
            DeleteUnusedJs(path, tsfiles);
            // A generated config starts with one entry named DefaultBundleName; with an empty
            // include list, that entry takes every file.
            if (!KeepAsIs && this.Entries.Count == 0)
            {
                BundleConfigEntry BundleEntry = new BundleConfigEntry(this.DefaultBundleName);
                this.Entries.Add(BundleEntry);
            }
   
            foreach (BundleConfigEntry BundleEntry in Entries)
            {
                // 1.) Rules:    If (Exclusive Definition) then (Exclude files of Exclusive Definition)

                bool exclusive = (BundleEntry.IncludeFiles.Contains("*") || BundleEntry.IncludeFiles.Count == 0);

                if (exclusive)
                {
                    //  Remove excluded files from the ordered files
                    foreach (string file in BundleEntry.ExcludeFiles)
                    {
                        if ((BundleEntry.OrderFiles.Contains(file)))
                        {
                            BundleEntry.OrderFiles.Remove(file);
                            this.Dirty = true;
                        }
                    }
                }
                else
                {
                    //  Remove files that are not included from the ordered files
                    for (int i = BundleEntry.OrderFiles.Count - 1; i >= 0; i--)
                    {
                        if ((!BundleEntry.IncludeFiles.Contains(BundleEntry.OrderFiles[i])))
                        {
                            BundleEntry.OrderFiles.RemoveAt(i);
                            this.Dirty = true;
                        }
                    }
                }

                // check, if files really exist
                for (int i = BundleEntry.OrderFiles.Count - 1; i >= 0; i--)
                {
                    // Maps each ordered output name back to its source name. For example, with
                    // associated extension ".ts", "a.js" is kept only if "a.ts" is in the folder.
                    string checkfile = System.IO.Path.GetFileNameWithoutExtension(BundleEntry.OrderFiles[i]) + this.associatedextension;
                    checkfile = checkfile.ToLower();
                    if (!tsfiles.Contains(checkfile))
                    {
                        BundleEntry.OrderFiles.RemoveAt(i);
                        this.Dirty = true;
                    }
                }
                // to be sorted: all files whitch are not inside the ordered list and not inside a non-exclusive definition
                foreach (string tsfile in tsfiles)
                {
                    // Appending keeps the hand-edited order of existing names and puts new files
                    // at the end. Example for an exclusive entry with sources a.ts and b.ts,
                    // search filter ".js", exclude ["b.js"] and order ["a.js"]: b.js is excluded
                    // and a.js is already present, so nothing changes.
                    string file = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(tsfile)) + this.SearchFilter;
                    if (!BundleEntry.ExcludeFiles.Contains(file))
                    {
                        if (exclusive || !BundleEntry.IncludeFiles.Contains(file))
                        {
                            if (!exclusive || !BundleEntry.ExcludeFiles.Contains(file))
                            {
                                if (!BundleEntry.OrderFiles.Contains(file))
                                {

                                    BundleEntry.OrderFiles.Add(file);
                                    this.Dirty = true;
                                }
                            }
                        }
                    }
                }
            }

            // Add missing folders for sorting
            path = System.IO.Path.GetDirectoryName(this.Path);

            // The existing folder order is kept and new subfolders are appended. Names of deleted
            // folders stay in the list, and CollectFiles skips them through Directory.Exists.
            foreach (string dir in Directory.EnumerateDirectories(path))
            {
                string dirname = System.IO.Path.GetFileName(dir).ToLower();
                if (!this.OrderFolders.Contains(dirname))
                {
                    this.Dirty = true;
                    this.OrderFolders.Add(dirname);
                }
            }
        }
        /// <summary>
        /// Output files named in any include or exclude list are kept off the list even when their
        /// source file is missing.
        /// </summary>
        private void DeleteUnusedJs(string path, List<string> tsfiles)
        {
            // These are full paths, so Deletelist receives paths that can be used directly.
            List<string> existingjsfiles = Directory.EnumerateFiles(path, "*" + this.SearchFilter).ToList();
            List<string> IncludeFilesJSLower = new List<string>();
            List<string> ExcludeFilesLower = new List<string>();
            foreach (BundleConfigEntry BundleEntry in Entries)
            {
                IncludeFilesJSLower.AddRange(BundleEntry.IncludeFiles);
                ExcludeFilesLower.AddRange(BundleEntry.ExcludeFiles);
            }
            foreach (string existingjsfile in existingjsfiles)
            {
                string matchingts = System.IO.Path.GetFileNameWithoutExtension(existingjsfile) + this.associatedextension;
                string jsfile = System.IO.Path.GetFileName(existingjsfile).ToLower();
                matchingts = matchingts.ToLower();

                if (!tsfiles.Contains(matchingts) && !IncludeFilesJSLower.Contains(jsfile) && !ExcludeFilesLower.Contains(jsfile))
                {
                    this.Deletelist.Add(existingjsfile);
                    // The .map companion is recorded only when it exists.
                    if (File.Exists(existingjsfile+".map"))
                        this.Deletelist.Add(existingjsfile+".map");
                }
            }
        }
        #endregion

        #region Dictionary

        /// <summary>
        /// Creates an empty list for every entry name even when the entry has no files. When
        /// another folder already used the same name, it appends to the existing list, so files
        /// merge in folder visit order. Each path is made relative by cutting TSScriptPath out:
        /// with TSScriptPath "C:\site\Scripts\" and Path "C:\site\Scripts\bundle.xml", "a.js"
        /// becomes "C:\site\Scripts\a.js" and then "a.js".
        /// </summary>
        public void AddToDictionary(Dictionary<string, List<string>> files, string TSScriptPath)
        {
            foreach (BundleConfigEntry BundleEntry in Entries)
            {
                if (!files.ContainsKey(BundleEntry.BundleName))
                {
                    files.Add(BundleEntry.BundleName, new List<string>());
                }
                foreach (string f in BundleEntry.OrderFiles)
                {
                    files[BundleEntry.BundleName].Add((System.IO.Path.GetDirectoryName(this.Path) + "\\" + f).Replace(TSScriptPath, ""));
                }
            }
        }

        #endregion

        #region Save/Load Xml


        /// <summary>
        /// Writes nothing unless Dirty is set; the path defaults to Path. Dirty is not cleared
        /// after writing.
        /// </summary>
        public void Save(string path = null)
        {
            if (!Dirty)
                return;
            if (path == null)
            {
                path = Path;
            }

            Trace.WriteLine("Bundle config update: " + path);

            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(docNode);

            XmlNode docRoot = doc.CreateElement("autobundleconfig");
            doc.AppendChild(docRoot);
            // The attribute is written only when the flag is set, so its value is always "1".
            if (this.ExcludeSubFolders)
            {
                XmlAttribute att = doc.CreateAttribute("excludesubfolders");
                att.Value = this.ExcludeSubFolders ? "1" : "0";
                docRoot.Attributes.Append(att);
            }
            foreach (BundleConfigEntry BundleEntry in Entries)
            {

                XmlNode autoBundleNode = doc.CreateElement("autobundle"); // Create a node.
                docRoot.AppendChild(autoBundleNode);

                XmlAttribute attName = doc.CreateAttribute("name");
                attName.Value = BundleEntry.BundleName;
                autoBundleNode.Attributes.Append(attName);

                // The include, exclude and orderfiles elements are written even when empty, in the
                // same shapes Load reads back.
                XmlElement include = doc.CreateElement("include");
                autoBundleNode.AppendChild(include);
                
                foreach (string incl in BundleEntry.IncludeFiles)
                {
                    XmlElement inclNode = doc.CreateElement("file");
                    inclNode.InnerText = incl;
                    include.AppendChild(inclNode);
                }
                XmlElement exclude = doc.CreateElement("exclude");
                autoBundleNode.AppendChild(exclude);
                foreach (string excl in BundleEntry.ExcludeFiles)
                {
                    XmlElement exclNode = doc.CreateElement("file");
                    exclNode.InnerText = excl;
                    exclude.AppendChild(exclNode);
                }

                XmlElement files = doc.CreateElement("orderfiles");
                autoBundleNode.AppendChild(files);
                foreach (string file in BundleEntry.OrderFiles)
                {
                    XmlElement fileNode = doc.CreateElement("file");
                    fileNode.InnerText = file;
                    files.AppendChild(fileNode);
                }

            }
            XmlElement folders = doc.CreateElement("orderfolders");
            docRoot.AppendChild(folders);
            foreach (string folder in OrderFolders)
            {
                XmlElement folderNode = doc.CreateElement("folder");
                folderNode.InnerText = folder;
                folders.AppendChild(folderNode);

            }

            // Any exception while writing is caught and discarded, so callers get no signal that
            // the file was not written.
            try
            {
                // Clears attributes such as read-only so that an existing file can be overwritten.
                if (File.Exists(path))
                    File.SetAttributes(path, FileAttributes.Normal);

                doc.Save(path);
            }
            catch (Exception)
            {

            }
        }

        #endregion
    }
}
