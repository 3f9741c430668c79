/*
 * Disposing resets the License, Storage and WorkServer context connections, in that order, when a
 * using block ends.
 */
using System;
using LicenseBase.Db;
using StorageBase.Db;

namespace WorkServer.Db
{
    public class DbResetScope : IDisposable
    {
        public void Dispose()
        {
            LicenseContext.ResetConnection();
            StorageContext.ResetConnection();
            WorkServerContext.ResetConnection();
        }
    }
}
