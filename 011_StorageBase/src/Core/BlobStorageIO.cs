using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StorageBase.Core {
  public class BlobStorageIO : IStorageIO {

    #region Fields

    protected CloudStorageAccount account;
    protected CloudBlobClient client;

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="BlobStorageIO"/> class.
    /// </summary>
    /// <param name="name">The name of the storage account.</param>
    /// <param name="accesskey">The storage accesskey.</param>
    public BlobStorageIO(string name, string accesskey) {
      // A name holding a whole connection string (e.g. Azurite's) is parsed as one; otherwise the
      // second argument makes the account use HTTPS endpoints.
      account = name.Contains("=") ? CloudStorageAccount.Parse(name) : new CloudStorageAccount(new StorageCredentials(name, accesskey), true);
      client = account.CreateCloudBlobClient();
      // Failed requests are retried up to 10 times with exponential backoff starting near one
      // second.
      var retrypolicy = new ExponentialRetry(TimeSpan.FromSeconds(1), 10);
      client.DefaultRequestOptions.RetryPolicy = retrypolicy;
    }

    /// <summary>
    /// Opens a blob with write access.
    /// </summary>
    /// <param name="containername">The name of the containing directory.</param>
    /// <param name="name">Name of the blob.</param>
    /// <param name="contenttype">Defines content type of the blob. Writes nothing if null.</param>
    /// <returns></returns>
    public Stream Write(string containername, string name, string contenttype = null) {
      CloudBlobContainer container = client.GetContainerReference(containername);
      // Creating the container on write means callers never create containers themselves.
      container.CreateIfNotExists();
      CloudBlockBlob blob = container.GetBlockBlobReference(name);

      // The content type is set before OpenWrite so it is stored together with the blob when the
      // stream commits.
      if (contenttype != null) {
        blob.Properties.ContentType = contenttype;
      }

      return blob.OpenWrite();
    }

    /// <summary>
    /// Opens a blob with read access.
    /// </summary>
    /// <param name="containername">The name of the containing directory.</param>
    /// <param name="name">Name of the blob.</param>
    /// <returns></returns>
    public Stream Read(string containername, string name) {
      var container = client.GetContainerReference(containername);
      var blob = container.GetBlockBlobReference(name);
      // The blob is not checked first; a missing blob or container surfaces as a StorageException
      // from the storage client.
      return blob.OpenRead();
    }

    /// <summary>
    /// Deletes the blob if it exists.
    /// </summary>
    /// <param name="containername">The name of the containing directory.</param>
    /// <param name="name">Name of the blob.</param>
    public bool Delete(string containername, string name) {
      var container = client.GetContainerReference(containername);
      var blob = container.GetBlockBlobReference(name);
      // Always returns true whether or not the blob existed.
      blob.DeleteIfExists();
      return true;
    }

    /// <summary>
    /// Removes the container if it exists.
    /// </summary>
    /// <param name="containername">The containername.</param>
    public bool DeleteContainer(string containername) {
      var container = this.client.GetContainerReference(containername);
      container.DeleteIfExists();
      return true;
    }

    /// <summary>
    /// Gets all the container names.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<string> GetContainers() {
      var con = client.ListContainers();
      return con.Select(x => x.Name);
    }

    /// <summary>
    /// Gets all the filenames in the requested container.
    /// </summary>
    /// <param name="container">The container.</param>
    /// <returns></returns>
    public IEnumerable<string> GetFiles(string container) {
      List<string> retVal = new List<string>();

      CloudBlobContainer cbc = this.client.GetContainerReference(container);
      // Only block blobs directly in the container are listed; other blob types are skipped.
      if (cbc != null) {
        var blobs = cbc.ListBlobs(null, false);
        try {
          foreach (IListBlobItem blob in blobs) {
            if (blob.GetType() == typeof(CloudBlockBlob)) {
              CloudBlockBlob blobdetails = (CloudBlockBlob)blob;
              retVal.Add(blobdetails.Name);
            }
          }
        } catch (Exception) {
          return retVal.ToArray();
        }
      }

      return retVal.ToArray();
    }
  }
}
