using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Linq;
using System;
using System.Threading;

namespace PelviLin.AzureUtils
{
    /// <summary>
    /// Mirrors every container and blob of a source account into a backup account, snapshotting
    /// changed blobs and tagging vanished ones with "deleted" metadata so they can be purged after
    /// the retention period.
    /// </summary>
    public class AzureStorageBackup
    {
        /// <summary>
        /// Timestamps in "created" and "deleted" metadata use this format and are parsed back with
        /// it, so changing it makes existing backups unreadable. It carries no zone; values are
        /// always written from UtcNow.
        /// </summary>
        public const string DateFmt = "HH.mm.ss dd-MM-yyyy";
        protected CloudBlobClient SourceClient;
        protected CloudBlobClient DestClient;
        /// <summary>
        /// Absolute UTC cutoff: snapshots and deleted items older than this are purged. A retention
        /// of 30 days run at noon on the 31st gives noon on the 1st.
        /// </summary>
        protected DateTime Retension;


        public void Backup(CloudStorageAccount sourceaccount, CloudStorageAccount destaccount, TimeSpan retension)
        {
            Retension = DateTime.UtcNow - retension;

            SourceClient = sourceaccount.CreateCloudBlobClient();
            DestClient = destaccount.CreateCloudBlobClient();

            // Get list of all containers from source storage
            // Get list of all containers from backup storage
            // For each container in source storage:
            //   Check if container exists in backup
            //     Backup container from source to backup
            //       If conainer doesn't exists create container in backup
            var sources = SourceClient.ListContainers();
            // Metadata is requested so the "deleted" check below sees existing markers instead of
            // re-stamping containers each run.
            var dests = DestClient.ListContainers(null, ContainerListingDetails.Metadata);
            foreach (var sourcecontainer in sources)
            {
                var destcontainer = dests.FirstOrDefault(x => x.Name == sourcecontainer.Name);
                BackupContainer(sourcecontainer, destcontainer);
            }

            // For each container in backup storage:
            //   Check if an equvivalent exists in source storage
            //   if not mark backup container as deleted and start retension timeout period
            foreach (var destcontainer in dests)
            {
                // Only the first disappearance is stamped, so the retention clock is not reset on
                // later runs. Cleanup runs for every backup container, deleted or not, to expire
                // old snapshots.
                if (!sources.Any(x => x.Name == destcontainer.Name) && !destcontainer.Metadata.ContainsKey("deleted"))
                {
                    destcontainer.Metadata.Add("deleted", DateTime.UtcNow.ToString(DateFmt));
                    destcontainer.SetMetadata();
                }
                RetensionCleanup(destcontainer);
            }
        }


        protected void BackupContainer(CloudBlobContainer sourcecontainer, CloudBlobContainer destcontainer)
        {
            if (destcontainer == null)
            {
                destcontainer = DestClient.GetContainerReference(sourcecontainer.Name);
                destcontainer.Create();
            }
            // Read-only SAS appended to source URIs so the destination account can pull the copy
            // server-side. The start is set 15 minutes back to tolerate clock skew, and the
            // one-hour expiry must cover the whole copy of this container.
            string sas = sourcecontainer.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-15),
                SharedAccessExpiryTime = DateTime.UtcNow.AddHours(1),
                Permissions = SharedAccessBlobPermissions.Read
            });
            // Get list of all blocks in source container
            // Get list of all blocks in destination container
            // For each block in source container:
            //   check if it exists in destination container
            //   No: start copy block from source to destination
            //   Yes: compare MD5 checksum
            //     Changed: create snapshot of current destination file
            //       Start copy block from source to destination
            var sourceblobs = sourcecontainer.ListBlobs(null, true, BlobListingDetails.Metadata).ToList();
            var destblobs = destcontainer.ListBlobs(null, true, BlobListingDetails.Metadata).ToList();
            bool activecopy = false;
            foreach (var _sourceblob in sourceblobs)
            {
                // Every blob is assumed to be a block blob; any other type makes this cast throw.
                var sourceblob = (CloudBlockBlob)_sourceblob;
                var destblob = (CloudBlockBlob)destblobs.FirstOrDefault(x => ((CloudBlockBlob)x).Name == sourceblob.Name);
                if (destblob != null)
                {
                    // A blob that is back in the source is no longer marked deleted.
                    if (destblob.Metadata.Remove("deleted"))
                    {
                        destblob.SetMetadata();
                    }
                    string sourcemd5 = sourceblob.Properties.ContentMD5;
                    string destmd5 = destblob.Properties.ContentMD5;
                    // Equal MD5s skip the blob. Two blobs without a stored MD5 both read as null;
                    // they are unchanged while the source was last modified before its copy.
                    if (sourcemd5 == destmd5 && (sourcemd5 != null || sourceblob.Properties.LastModified < destblob.Properties.LastModified))
                    {
                        continue;
                    }
                    else
                    {
                        // Snapshot before overwriting so the previous version stays restorable
                        // until it ages past retention.
                        destblob.CreateSnapshot();
                    }
                }
                else
                {
                    destblob = destcontainer.GetBlockBlobReference(sourceblob.Name);
                    // Marks when the blob first entered the backup; restores to an earlier time
                    // exclude it.
                    destblob.Metadata.Add("created", DateTime.UtcNow.ToString(DateFmt));
                }
                activecopy = true;
                destblob.StartCopy(new Uri(sourceblob.Uri + sas));
            }
            if (activecopy)
            {
                // Blocks until every copy in this container finishes, so the next container starts
                // only after this one is consistent.
                MonitorCopy(destcontainer);
            }

            // For each block in destination container:
            //   check if it exists in source container
            //   No: start retension timeout for blob
            foreach (var _destblob in destblobs)
            {
                var destblob = (CloudBlockBlob)_destblob;
                // Uses the listing taken before the copies, so blobs just added are not tested
                // here.
                if (!sourceblobs.Any(x => ((CloudBlockBlob)x).Name == destblob.Name) && !destblob.Metadata.ContainsKey("deleted"))
                {
                    // The marker moves LastModified, so the last version stays restorable as a snapshot.
                    destblob.CreateSnapshot();
                    destblob.Metadata.Add("deleted", DateTime.UtcNow.ToString(DateFmt));
                    destblob.SetMetadata();
                }
            }
        }


        /// <summary>
        /// Polls the container every 2 seconds until no copy is pending, failed or aborted. Failed
        /// or aborted copies are restarted from their recorded source, so a copy that always fails
        /// keeps this loop running.
        /// </summary>
        public static void MonitorCopy(CloudBlobContainer destContainer)
        {
            bool monitoring = true;
            while (monitoring)
            {
                monitoring = false;
                var blobs = destContainer.ListBlobs(null, true, BlobListingDetails.Copy);
                foreach (var blob in blobs)
                {
                    var block = blob as CloudBlockBlob;
                    // A blob uploaded directly, never copied, has no copy state.
                    if (block.CopyState == null)
                    {
                        continue;
                    }
                    if (block.CopyState.Status == CopyStatus.Failed || block.CopyState.Status == CopyStatus.Aborted)
                    {
                        monitoring = true;
                        block.StartCopy(block.CopyState.Source);
                    }
                    else if (block.CopyState.Status == CopyStatus.Pending)
                    {
                        monitoring = true;
                    }
                }
                Thread.Sleep(2000);
            }
        }

        protected void RetensionCleanup(CloudBlobContainer container)
        {
            var blobs = container.ListBlobs(null, true, BlobListingDetails.Snapshots);
            foreach (var _blob in blobs)
            {
                var blob = (CloudBlockBlob)_blob;
                // Refreshes metadata, since the snapshot listing was requested without metadata.
                blob.FetchAttributes();

                if (blob.IsSnapshot)
                {
                    if (blob.SnapshotTime.Value.UtcDateTime < Retension)
                    {
                        // Deletes only this snapshot; the base blob is untouched.
                        blob.Delete(DeleteSnapshotsOption.None);
                    }
                }
                else
                {
                    if (blob.Metadata.ContainsKey("deleted"))
                    {
                        var time = DateTime.ParseExact(blob.Metadata["deleted"], DateFmt, null);
                        if (time < Retension)
                        {
                            // A deleted blob that has passed retention goes together with all its
                            // snapshots.
                            blob.Delete(DeleteSnapshotsOption.IncludeSnapshots);
                        }
                    }
                }
            }
        }
    }
}
