/*
 * Mail template identifiers numbered 0 to 39 with no gaps and no aliases. The later block of
 * members from 17 onward carries an MVO prefix, apart from the two PublicMaps entries at the end.
 */
using System;
using System.Web;

namespace LicenseBase.Db.Action
{
    public enum Templates
    {
        /// <summary>
        /// Every member has an explicit number, so renumbering one changes what any stored or
        /// compared integer maps to. A new template needs a fresh number, and the next free one is
        /// 40.
        /// </summary>
        ColaboratorsFile = 0,
        ColaboratorsFolder = 1,
        NewPassword = 2,
        InviteToCustomer = 3,
        WelcomeActivate = 4,
        WelcomeActivateDomain = 5,
        WelcomeBySharingFile = 6,
        WelcomeBySharingFolder = 7,
        WelcomeToSharedWorkspaceCustomer = 8,
        AccountDisabled = 9,
        ExpireInFiveDays = 10,
        WelcomeThroughTools = 11,
        Error = 12,
        LicenseCountExceeded = 13,
        UserDeletedNotification = 14,
        UserSettingsChanged = 15,
        UserDeleted = 16,
        MVOCollaboratorFileNewAccount = 17,
        MVOCollaboratorFile = 18,
        MVOCollaboratorFolder = 19,
        MVOCollaboratorFolderNewAccount = 20,
        /// <summary>
        /// Like WelcomeActivate and WelcomeActivateDomain at 4 and 5, activation after demo
        /// creation has a plain and a Domain variant.
        /// </summary>
        MVOActivationAfterDemoIsCreated = 21,
        MVOActivationAfterDemoIsCreatedDomain = 22,
        MVOWelcomeThroughTools = 23,
        MVOWelcomeToMVOCustomer = 24,
        MVOWelcomeCreateAfterCBPurchase = 25,
        MVOActivateAccountAfterCBPurchase = 26,
        MVOResetPassword = 27,
        MVOUserDeletedNotification = 28,
        MVOMergeAccountsInvite = 29,
        MVOUserSettingsChanged = 30,
        MVOUserDeleted = 31,
        MVONotifyDemoLicenseExpireNDays = 32,
        MVONotifyDemoLicenseHasExpired = 33,
        MVONotifyCBLicenseExpireNDays = 34,
        MVONotifyCBLicenseHasExpired = 35,
        MVONotifyFileDeletionInNDays = 36,
        MVONotifyFileDeletionToday = 37,
        PublicMapsMapDeleted = 38,
        PublicMapsMapReported = 39
    }
}
