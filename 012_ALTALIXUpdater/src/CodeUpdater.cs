/*
 * Backs up, replaces and restores the files of a server folder on disk. BackupCode copies the
 * folder's top-level files and each subfolder except a top-level app_data into a SharedWorkspace
 * folder under the backup folder. UpdateCode empties each target subfolder whose name also appears
 * in the SharedWorkspace folder under ALTALIXUpdater.GetProcessDir(), then copies that staged tree
 * over the target. RestoreCode empties the same subfolders and copies the backup back, but only
 * after UpdateCode has run on this instance, so BackupCode must come first for a restore to have
 * anything to copy.
 */
using System;
using System.Linq;
using System.IO;

namespace ALTALIXUpdater
{
    public class CodeUpdater
    {
        string backupfolder;
        string meetingboosterpath;
        /// <summary>
        /// Set by UpdateCode before it touches any file, so a restore also runs after an update
        /// that stopped part way.
        /// </summary>
        bool updated;

        public CodeUpdater(string meetingboosterpath, string backupfolder)
        {
            this.meetingboosterpath = meetingboosterpath;
            this.backupfolder = backupfolder;
            updated = false;
        }

        public void BackupCode()
        {
            var backupsws = backupfolder + "\\SharedWorkspace";
            Directory.CreateDirectory(backupsws);
            var di = new DirectoryInfo(meetingboosterpath);
            foreach (var d in di.GetDirectories())
            {
                // Compared case-insensitively, so a top-level App_Data is never backed up; deeper
                // folders of that name are still copied by CopyDir.
                if (d.Name.ToLower() == "app_data")
                    continue;
                CopyDir(d.FullName, backupsws + "\\" + d.Name);
            }
            foreach (var f in di.GetFiles())
            {
                // Plain File.Copy with no overwrite and no retry, so a same-named file already in
                // the backup makes this throw.
                File.Copy(f.FullName, backupsws + "\\" + f.Name);
            }
        }

        public void RestoreCode()
        {
            if (!updated)
                return;

            // First delete all the updated mappen...

            var tempdirs = ALTALIXUpdater.GetProcessDir() + "\\SharedWorkspace";
            var di = new DirectoryInfo(tempdirs);
            foreach (var d in di.GetDirectories())
            {
                // The staged folder names decide what is emptied here too, so the backup is copied
                // into folders cleared of updated files.
                EmptyDir(meetingboosterpath + "\\" + d.Name);
            }
            CopyDir(backupfolder + "\\SharedWorkspace", meetingboosterpath);
        }

        public void UpdateCode()
        {
            updated = true;

            // First delete all the mappen...

            var tempdirs = ALTALIXUpdater.GetProcessDir() + "\\SharedWorkspace";
            var di = new DirectoryInfo(tempdirs);
            // Only folders present in the staged tree are emptied, so target folders the update
            // does not ship stay as they are.
            foreach (var d in di.GetDirectories())
            {
                EmptyDir(meetingboosterpath+"\\"+d.Name);
            }
            CopyDir(tempdirs, meetingboosterpath);
        }

        /// <summary>
        /// Deletes files recursively but leaves every directory in place; a path containing
        /// app_data anywhere, in any case, is skipped together with everything below it.
        /// </summary>
        protected void EmptyDir(string path)
        {
            if (!Directory.Exists(path))
                return;

            if (path.ToLower().Contains("app_data"))
                return;

            var di = new DirectoryInfo(path);
            foreach (var f in di.GetFiles())
            {
                SafeDeleteFile(f.FullName);
            }
            foreach (var d in di.GetDirectories())
            {
                EmptyDir(d.FullName);
            }
        }

        /// <summary>
        /// Merges source into dest: same-named files are overwritten, other files in dest stay, and
        /// missing folders are created on the way down.
        /// </summary>
        protected void CopyDir(string source, string dest)
        {
            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }

            var di = new DirectoryInfo(source);
            foreach (var d in di.GetDirectories())
            {
                CopyDir(d.FullName, dest + "\\" + d.Name);
            }
            foreach (var f in di.GetFiles())
            {
                SafeCopyFile(f.FullName, dest + "\\" + f.Name);
            }
        }

        /// <summary>
        /// Retries only on IOException, sleeping 2 s between tries: retrycount goes 0 to 5 on the
        /// first six failures, so the seventh failure is rethrown after about 12 s of waiting.
        /// Other exceptions, such as access denied, pass straight out.
        /// </summary>
        public static void SafeDeleteFile(string path)
        {
            int retrycount = 0;
            for (;;)
            {
                try
                {
                    File.Delete(path);
                }
                catch (IOException ex)
                {
                    if (retrycount++ > 5)
                        throw ex;
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Same retry scheme as SafeDeleteFile, with File.Copy told to overwrite dest.
        /// </summary>
        public static void SafeCopyFile(string source, string dest)
        {
            int retrycount = 0;
            for (;;)
            {
                try
                {
                    File.Copy(source, dest, true);
                }
                catch (IOException ex)
                {
                    if (retrycount++ > 5)
                        throw ex;
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                break;
            }
        }
    }
}
