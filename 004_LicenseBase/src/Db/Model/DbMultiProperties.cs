/*
 * MultiPropertyType runs 0 to 8 and then jumps to 50 and 100, while MultiPropertyAction runs 0 to
 * 4.
 */
using LicenseBase;
using System.Web;

namespace LicenseBase.Db.Model {
    public enum MultiPropertyType {
        StorageSpace = 0,
        MaxFileCount = 1,
        MaxFileSize = 2,
        Duration = 3,
        SharedWorkspace = 4,
        UserCount = 5,
        MindViewOnline = 6,
        MVOFeatures = 7,
        CBInternalReferenceId = 8,
        MailsSent = 50,
        DeleteOnInactivityDays = 100
    }

    public enum MultiPropertyAction {
        Max = 0,
        Min = 1,
        Sum = 2,
        Hierarchy = 3,
        Concatenate = 4
    }
}
