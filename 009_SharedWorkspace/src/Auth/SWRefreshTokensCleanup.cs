/*
 * A cron job named "CleanupRefreshTokens", given a three-hour TimeSpan, that deletes old refresh
 * tokens through the current LicenseContext.
 */
using LicenseBase.Db;
using PelviLin.CronJob;
using System;

namespace SharedWorkspace.Auth
{
    public class SWRefreshTokensCleanup : CronJob
    {
        public SWRefreshTokensCleanup() : base("CleanupRefreshTokens", new TimeSpan(3, 0, 0)) { }

        public override void Run()
        {
            LicenseContext.Current.DeleteOldRefreshTokens();
        }
    }
}
