/*
 * Defines the kinds of per-user setting and a Property row tied to one user through UserId; the
 * note beside each kind gives how its value is stored: bit, int or a semicolon-separated string.
 */
using Dapper;
using System;
using System.ComponentModel.DataAnnotations;

namespace LicenseBase.Db.Model
{
    public enum UserPropertyType
    {
        HideMapOverlay, /*bit*/
        HideFileOverlay, /*bit */
        DefaultMapStyle, /*int*/
        AcceptedALTALIXEula, /*bit*/
        AcceptedMVOEula, /*bit*/
        RecentFiles, /*string,semikolon separeret*/
        RecentTemplates, /*string,semikolon separeret*/
        HasShownFreemiumSplash,/*bit*/
    }

    public class UserProperty : Property<UserPropertyType>
    {
        public Guid UserId { get; set; }

        public UserProperty()
        {

        }
    }
}
