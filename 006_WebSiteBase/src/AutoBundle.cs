/*
 * Builds System.Web.Optimization bundles from a folder tree of per-folder bundle.xml files. The
 * constructor fixes the physical root and the search settings. CollectBundles walks the tree
 * through CollectFiles and LoadFolder, which fill the shared Files map (bundle name to paths
 * relative to the root) in traversal order. It then turns each bundle name into a bundle under the
 * "bundles/" virtual path. Bundles are kept in MyBundles and reused on later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
namespace WebSiteBase
{
    using System.Web.Optimization;

    public class AutoBundle
    {
        protected string RelRootPath;
        #region Configuration

        protected string BundleConfigName  = "bundle.xml";
        protected bool GenerateDefaultBundle = true;
        protected bool UpdateBundleXmls = true;
        protected string DefaultBundleName;

        #endregion

        #region Variables

        protected string TSScriptPath { get; set; }
        protected Dictionary<string, List<string>> Files { get; set; }
        protected string SearchFilter { get; set; }
        protected string associatedextension { get; set; }

        /// <summary>
        /// Cache keyed by bundle name; it survives between CollectBundles calls and is what they
        /// return.
        /// </summary>
        protected Dictionary<string, Bundle> MyBundles = new Dictionary<string, Bundle>();
        /// <summary>
        /// Must be a Bundle type with a constructor taking one string, the virtual path, because
        /// CollectBundles creates instances through Activator.
        /// </summary>
        public Type bundleType = typeof(Bundle);
        private string bundleprefix;
        public AutoBundle(string webRootPath, string relSearchPath, string searchFilter = "*.js", string associatedextension = "*.ts", string defaultBundleName = "mvbundle", string bundleprefix = "~/")
        {
            this.RelRootPath = relSearchPath;
            this.bundleprefix = bundleprefix;
            this.TSScriptPath = webRootPath + relSearchPath;
            // Collapses a doubled separator where the two parts meet, e.g. "C:\site\" +
            // "\Scripts\" gives "C:\site\Scripts\". TSScriptPath is later cut out of full file
            // paths, so it must match their form.
            this.TSScriptPath = this.TSScriptPath.Replace(@"\\", @"\");

            this.DefaultBundleName = defaultBundleName;
            this.SearchFilter = searchFilter;
            this.associatedextension = associatedextension;
        }

        #endregion

        #region collect JS files


        public Dictionary<string, Bundle> CollectBundles()
        {
            UpdateBundleXmls = false; // Don't update on every pageload, do it manually
            Trace.WriteLine(DateTime.Now + "." + DateTime.Now.Millisecond + " Auto Bundle Start (" + this.RelRootPath + ")");
            Files = new Dictionary<string, List<string>>();
            // Files is rebuilt on every call. With UpdateBundleXmls now false and
            // GenerateDefaultBundle true, a folder without a config gets an empty model, so its
            // subfolders are not visited.
            CollectFiles(TSScriptPath);
            foreach (KeyValuePair<string, List<string>> kp in Files)
            {
                // Example: prefix "~/" and bundle name "mvbundle" give "~/bundles/mvbundle".
                string virtpath = this.bundleprefix + "bundles/" + kp.Key;
                Bundle mybundle;
                if (MyBundles.ContainsKey(kp.Key))
                {
                    mybundle = this.MyBundles[kp.Key];
                }
                else
                {
                    mybundle = Activator.CreateInstance(bundleType, new object[] { virtpath }) as Bundle;
                }
                foreach (string file in kp.Value)
                {
                    // Files holds paths relative to TSScriptPath, e.g. RelRootPath "Scripts\" and
                    // file "a.js" give "~/Scripts/a.js".
                    string path = "~/" + RelRootPath.Replace(@"\", "/") + file;
                    mybundle.Include(path);
                }
                MyBundles[kp.Key] = mybundle;
            }
            Trace.WriteLine(DateTime.Now + "." + DateTime.Now.Millisecond + " Auto Bundle End (" + this.RelRootPath + ")");
            return this.MyBundles;
        }

        /// <summary>
        /// The path must end in a backslash, since names are appended directly. A parent folder's
        /// files are added before any subfolder's files. Subfolders follow the config's
        /// OrderFolders, or filesystem order when LoadFolder returns null. ExcludeSubFolders stops
        /// descent, but the folder's own files are already added.
        /// </summary>
        public void CollectFiles(string path)
        {
            BundleXml BundleXml = LoadFolder(path);
            if (BundleXml != null && BundleXml.ExcludeSubFolders)
            {
                return;
            }
            if (BundleXml == null)
            {
                foreach (string directory in Directory.EnumerateDirectories(path))
                    CollectFiles(directory + "\\");
            }
            else
            {
                foreach (string folder in BundleXml.OrderFolders)
                {
                    if (Directory.Exists(path + folder + "\\"))
                        CollectFiles(path + folder + "\\");
                }
            }
        }

        /// <summary>
        /// Returns null only when default generation is off and the folder has no config. An
        /// existing config is loaded; otherwise a default one is built only while updating is on.
        /// In both cases the entries' ordered files are merged into Files. The model is written
        /// back only while updating, and Save then writes only if something changed.
        /// </summary>
        public BundleXml LoadFolder(string path)
        {
            if (!GenerateDefaultBundle && !File.Exists(path + BundleConfigName))
            {
                return null;
            }
            BundleXml BundleXml = new BundleXml(this.SearchFilter, this.associatedextension);
            if (File.Exists(path + BundleConfigName))
            {
                // Must be set before Load, which skips FixContent when KeepAsIs is true.
                BundleXml.KeepAsIs = !UpdateBundleXmls;
                BundleXml.Load(path + BundleConfigName);
            }
            else if (UpdateBundleXmls)
            {
                BundleXml.Path = path + BundleConfigName;
                BundleXml.DefaultBundleName = this.DefaultBundleName;
                BundleXml.FixContent();
            }

            BundleXml.AddToDictionary(Files, TSScriptPath);

            if (this.UpdateBundleXmls)
            {
                BundleXml.Save();
            }

            return BundleXml;
        }
        #endregion
    }
}
