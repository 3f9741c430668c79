using System.Collections.Generic;
using System.IO;

namespace StorageBase.Core
{
    /// <summary>
    /// Named blobs in named containers, on Azure blob storage or on a local disk.
    /// </summary>
    public interface IStorageIO
    {
        Stream Write(string container, string name, string contenttype = null);
        Stream Read(string container, string name);
        bool Delete(string container, string name);
        bool DeleteContainer(string container);
        IEnumerable<string> GetContainers();
        IEnumerable<string> GetFiles(string container);
    }
}
