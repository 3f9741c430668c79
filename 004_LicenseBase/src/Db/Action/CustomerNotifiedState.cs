/*
 * Customer notification state with three distinct values 0, 4 and 5. Disabled and DisabledFiles
 * alias FilesDisabled, while Deleted and DeletedFiles alias FilesHidden.
 */
using LicenseBase.Db;
using LicenseBase.Db.Model;
using LicenseBase.Models;
using OnlineBase;
using OnlineBase.Models;
using System;
using System.Web;

namespace LicenseBase.Db.Action {
    public enum CustomerNotifiedState
    {
        None = 0,
        FilesDisabled = 4,
        FilesHidden = 5,
        DisabledFiles = FilesDisabled,
        Disabled = FilesDisabled,
        DeletedFiles = FilesHidden,
        Deleted = FilesHidden
    }
}
