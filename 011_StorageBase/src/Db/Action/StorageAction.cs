/*
 * Maps a Storage record to an IStorageIO backend and builds blob names from a part and a revision.
 * LocalHD storages use HDStorageIO with Con1 as the path, mapping app-relative "~" paths through
 * HostingEnvironment; every other datacenter uses BlobStorageIO with Con1 and Con2. Blobs sit in
 * the container named by GetStorageName under GetNameInStorage plus "rev-" plus the revision.
 */
namespace StorageBase.Db.Action {

  using StorageBase.Core;
  using StorageBase.Db.Cache;
  using StorageBase.Db.Model;

  using System.Collections.Generic;
  using System.IO;
  using System.Web.Hosting;
  using OnlineBase;
  using Microsoft.WindowsAzure.Storage;

  public class StorageAction {

    #region Properties

    public Storage Storage { get; protected set; }

    #endregion

    /// <summary>
    /// workstorage selects the cache's work storage for the id instead of the regular one.
    /// </summary>
    public StorageAction(System.Guid id, bool workstorage = false) {
      if (workstorage == true) {
        this.Storage = StorageCache.Instance.GetWorkStorage(id);
      } else {
        this.Storage = StorageCache.Instance.GetStorage(id);
      }
    }

    public StorageAction(Storage storage) {
      this.Storage = storage;
    }

    /// <summary>
    /// A new IO object is built on every access; nothing is cached.
    /// </summary>
    private IStorageIO StorageIO {
      get {
        if (Storage.DataCenter == EDatacenter.LocalHD) {
          if (Storage.Con1.StartsWith("~")) {
            return new HDStorageIO(HostingEnvironment.MapPath(Storage.Con1));
          } else {
            return new HDStorageIO(Storage.Con1);
          }
        } else {
          return new BlobStorageIO(Storage.Con1, Storage.Con2);
        }
      }
    }

    public Stream Write(IStorablePart part, int revision) {
      // If GetNameInStorage returns "p1" and revision is 4, the blob name is "p1rev-4".
      string rev = part.GetNameInStorage() +  "rev-" + revision;
      return StorageIO.Write(part.GetStorageName(), rev);
    }

    public Stream Read(IStorablePart part, int revision) {
      string rev = part.GetNameInStorage() + "rev-" + revision;
      try {
        return StorageIO.Read(part.GetStorageName(), rev);
      } catch (StorageException ex) {
        // Rethrows with the blob and container names in the message, keeping the original as the
        // inner exception.
        throw new StorageException("StorageException for part: " + rev + " Container: " + part.GetStorageName(), ex);
      }
    }

    public bool Delete(IStorablePart part, int revision) {
      string rev = part.GetNameInStorage() + "rev-" + revision;
      return StorageIO.Delete(part.GetStorageName(), rev);
    }

    public bool DeleteContainer(string name) {
      return this.StorageIO.DeleteContainer(name);
    }

    public IEnumerable<string> GetContainers() {
      return StorageIO.GetContainers();
    }
  }
}
