/*
 * Restores the blob contents of a backup account, as written by AzureStorageBackup, to how they
 * stood at a chosen time. GetRestorePoints reads the "created" and "deleted" metadata markers and
 * last-modified times to offer candidate times. Restore walks every container and base blob, uses
 * GetBlobAtTime to pick the newest base or snapshot version modified at or before that time, and
 * passes it with a read-only SAS to a callback. RestoreToStorage uses that callback to start
 * server-side copies into another account and then waits for them. RestoreToFolder downloads each
 * version into a directory tree built from the '/' segments of blob names.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace PelviLin.AzureUtils
{
    public class AzureStorageRestore
    {
        protected CloudBlobClient SourceClient;
        /// <summary>
        /// Called once per chosen version with the source container, that container's SAS string
        /// and the blob, which may be a snapshot.
        /// </summary>
        public delegate void RestoreBlobFn(CloudBlobContainer container, string token, CloudBlockBlob blob);


        /// <summary>
        /// The account given here is the backup store that Restore and GetRestorePoints read from.
        /// </summary>
        public AzureStorageRestore(CloudStorageAccount sourceaccount)
        {
            SourceClient = sourceaccount.CreateCloudBlobClient();
        }

        public List<DateTime> GetRestorePoints(TimeSpan? thresshold = null)
        {
            if (thresshold == null)
            {
                // With no threshold given, points closer than one hour are merged.
                thresshold = new TimeSpan(1, 0, 0);
            }

            var allrestorepoints = new List<DateTime>();
            var containers = SourceClient.ListContainers();
            foreach (var container in containers)
            {
                // Only base blobs are listed, without snapshots, so snapshot times never become
                // restore points on their own.
                var blobs = container.ListBlobs(null, true, BlobListingDetails.Metadata, null, null);
                foreach (var _blob in blobs)
                {
                    var blob = (CloudBlockBlob)_blob;
                    if (blob.Metadata.ContainsKey("created"))
                    {
                        var created = DateTime.ParseExact(blob.Metadata["created"], AzureStorageBackup.DateFmt, null);
                        allrestorepoints.Add(created);
                    }
                    if (blob.Properties.LastModified != null)
                    {
                        var modified = blob.Properties.LastModified.Value.UtcDateTime;
                        // A blob marked deleted contributes its deletion time in place of its
                        // last-modified time.
                        if (blob.Metadata.ContainsKey("deleted"))
                        {
                            modified = DateTime.ParseExact(blob.Metadata["deleted"], AzureStorageBackup.DateFmt, null);
                        }
                        allrestorepoints.Add(modified);
                    }
                }
            }

            allrestorepoints.Sort();
            int i = 0;
            if (allrestorepoints.Count > 0)
            {
                do
                {
                    var now = allrestorepoints[i++];

                    // Collapse all points within the threshold of the current restore point
                    var thresshplusone = now + thresshold.Value;
                    while (i < allrestorepoints.Count && allrestorepoints[i] < thresshplusone)
                    {
                        // Removes the earlier point, so each window that starts at its first point
                        // keeps only its latest point; for example, 10:00, 10:20, 10:50 and 11:30
                        // with one hour become 10:50 and 11:30.
                        allrestorepoints.RemoveAt(i - 1);
                    }
                } while (i < allrestorepoints.Count);
            }
            return allrestorepoints;
        }

        public void RestoreToStorage(CloudStorageAccount destaccount, DateTime time)
        {
            var destclient = destaccount.CreateCloudBlobClient();
            Restore((container, token, blob) =>
            {
                var destcontainer = destclient.GetContainerReference(blob.Container.Name);
                // Several blobs share a container, so creation must tolerate a container that
                // already exists.
                destcontainer.CreateIfNotExists();

                var destblob = destcontainer.GetBlockBlobReference(blob.Name);
                // A snapshot is copied from its snapshot-qualified address, with the SAS added to its query.
                destblob.StartCopy(new StorageCredentials(token).TransformUri(blob.SnapshotQualifiedUri));
            }, time);
            // Waits on every container in the destination account, not only the restored ones,
            // until no copy there is pending, failed or aborted.
            var containers = destclient.ListContainers();
            foreach (var container in containers)
            {
                AzureStorageBackup.MonitorCopy(container);
            }
        }

        public void RestoreToFolder(string path, DateTime time)
        {
            // The trailing backslash carries into root, so the prefix test in IsWithinFolder
            // cannot match a sibling folder whose name merely starts the same way.
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }
            var root = Path.GetFullPath(path);
            Restore((container, token, blob) =>
            {
                var cpath = path + container.Name;
                if (!IsWithinFolder(root, cpath))
                {
                    return;
                }
                if (!Directory.Exists(cpath))
                {
                    Directory.CreateDirectory(cpath);
                }
                var bname = blob.Name;
                // Each '/'-separated segment becomes a subdirectory, and every step is checked
                // against root so segments such as ".." cannot leave it.
                while (bname.Contains('/'))
                {
                    var ndex = bname.IndexOf('/');
                    var p = bname.Substring(0, ndex);
                    bname = bname.Remove(0, ndex + 1);
                    cpath = cpath + "\\" + p;
                    if (!IsWithinFolder(root, cpath))
                    {
                        return;
                    }
                    if (!Directory.Exists(cpath))
                    {
                        Directory.CreateDirectory(cpath);
                    }
                }
                cpath = cpath + "\\" + bname;
                if (!IsWithinFolder(root, cpath))
                {
                    return;
                }
                // CreateNew throws if the file already exists, so restoring twice into the same
                // folder fails at the first existing file.
                blob.DownloadToFile(cpath, FileMode.CreateNew);
            }, time);
        }

        private static bool IsWithinFolder(string root, string candidate)
        {
            var full = Path.GetFullPath(candidate);
            // The length test rejects a candidate that resolves to root itself.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
        }


        /// <summary>
        /// Sorts newest first and throws if a blob has no LastModified value.
        /// </summary>
        protected int CompareBlobLastModifiedTime(IListBlobItem a, IListBlobItem b)
        {
            var a1 = ((CloudBlockBlob)a).Properties.LastModified.Value;
            var b1 = ((CloudBlockBlob)b).Properties.LastModified.Value;
            if (a1 > b1)
            {
                return -1;
            }
            else if (a1 < b1)
            {
                return 1;
            }
            return 0;
        }

        public void Restore(RestoreBlobFn copyblob, DateTime time)
        {
            var containers = SourceClient.ListContainers();
            foreach (var sourcecontainer in containers)
            {
                // The read-only SAS is valid from fifteen minutes ago to one hour from now; copies
                // started from it must begin within that window.
                string sas = sourcecontainer.GetSharedAccessSignature(new SharedAccessBlobPolicy
                {
                    SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-15),
                    SharedAccessExpiryTime = DateTime.UtcNow.AddHours(1),
                    Permissions = SharedAccessBlobPermissions.Read
                });

                var sourceblobs = sourcecontainer.ListBlobs(null, true, BlobListingDetails.Metadata);
                foreach (var _sourceblob in sourceblobs)
                {
                    var sourceblob = (CloudBlockBlob)_sourceblob;

                    var restoreblob = GetBlobAtTime(sourcecontainer, sourceblob, time);
                    if (restoreblob != null)
                    {
                        copyblob(sourcecontainer, sas, restoreblob);
                    }
                }
            }
        }

        protected CloudBlockBlob GetBlobAtTime(CloudBlobContainer container, CloudBlockBlob blob, DateTime time)
        {
            if (blob.Metadata.ContainsKey("deleted"))
            {
                var deleted = DateTime.ParseExact(blob.Metadata["deleted"], AzureStorageBackup.DateFmt, null);
                // A blob deleted at or before the requested time did not exist then, so it is left
                // out.
                if (deleted <= time)
                {
                    return null;
                }
            }
            // The listing uses the name as a prefix, so it also returns other blobs whose names
            // start with it; only the blob itself and its snapshots are kept.
            var blobstack = container.ListBlobs(blob.Name, true, BlobListingDetails.Metadata | BlobListingDetails.Snapshots).Where(x => ((CloudBlockBlob)x).Name == blob.Name).ToList();
            blobstack.Sort(CompareBlobLastModifiedTime);
            int i = 0;
            for (; i < blobstack.Count; i++)
            {
                var modified = ((CloudBlockBlob)blobstack[i]).Properties.LastModified.Value.UtcDateTime;
                // Takes the newest version modified at or before the requested time (a restore
                // point is such a modification time); if none exists, the blob is skipped.
                if (modified <= time)
                {
                    break;
                }
            }
            if (i >= blobstack.Count)
            {
                return null;
            }
            var restoreblob = (CloudBlockBlob)blobstack[i];
            // Even a matching version is dropped if its "created" marker is later than the
            // requested time.
            if (restoreblob.Metadata.ContainsKey("created"))
            {
                var created = DateTime.ParseExact(restoreblob.Metadata["created"], AzureStorageBackup.DateFmt, null);
                if (created > time)
                {
                    return null;
                }
            }
            return restoreblob;
        }
    }
}
