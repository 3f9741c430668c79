/*
 * Contracts Backup depends on: a progress and log sink, and a storage handler that copies files to
 * or from a folder.
 */
using System;

namespace BackupLib
{
    public interface IProgress
    {
        void IncProgress();
        void SetStatusText(string txt);
        void Log(string txt);
        void Done();
        void Failure(string txt);
        void CloseLog();
    }

    public interface IStorageBackup
    {
        void BackupStorage(string destinationfolder);
        void RestoreStorage(string sourcefolder);
    }

    public class Class1
    {
    }
}
