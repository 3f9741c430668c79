/*
 * Produces a license key from a fresh random GUID, rendered in upper case.
 */
using System;
using PelviLin.CronJob;
using OnlineBase;

namespace LicenseBase
{
    public class MWLicense
    {
        public static string GenerateLicense(int appId, int userCount)
        {
            return Guid.NewGuid().ToString().ToUpper().Trim(new[] { '{', '}' });
        }
    }
}
