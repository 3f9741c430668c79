/*
 * Holds one named bundle entry from a config: its included, excluded and ordered file names, with
 * all three lists starting empty.
 */
using System.Collections.Generic;

namespace WebSiteBase
{
    public class BundleConfigEntry
    {
        public List<string> IncludeFiles { get; set; }
        public List<string> ExcludeFiles { get; set; }
        /// <summary>
        /// Final file order for this bundle, which AddToDictionary emits.
        /// </summary>
        public List<string> OrderFiles { get; set; }
        public string BundleName { get; set; }
        public BundleConfigEntry(string name)
        {
            this.BundleName = name;
            this.IncludeFiles = new List<string>();
            this.ExcludeFiles = new List<string>();
            this.OrderFiles = new List<string>();
        }
    }
}
