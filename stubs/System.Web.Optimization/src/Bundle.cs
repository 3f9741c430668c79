// Stand-in for Microsoft.AspNet.Web.Optimization (System.Web.Optimization), which no package source
// here serves; written for this project with only the members 006_WebSiteBase calls.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    /// <summary>A named set of files served together under one virtual path.</summary>
    public class Bundle
    {
        public Bundle(string virtualPath)
        {
            Path = virtualPath;
        }

        public string Path { get; private set; }

        public IList<string> Files { get; } = new List<string>();

        public virtual Bundle Include(params string[] virtualPaths)
        {
            foreach (var path in virtualPaths)
                Files.Add(path);
            return this;
        }
    }
}
