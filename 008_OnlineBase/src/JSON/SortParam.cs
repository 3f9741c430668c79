/*
 * Sort orders come in pairs, an ascending member followed by its Desc partner, so ascending values
 * are odd and descending values even; the ASC, DESC and other extra names are aliases that share
 * those values.
 */
using System.Web.Mvc;

namespace OnlineBase.JSON
{
    public enum SortParam
    {
        Name = 1,
        NameDesc,
        NameASC = Name, NameDESC = NameDesc,
        /// <summary>
        /// Numbering resumes from the alias just above: NameDESC equals NameDesc (2), so Shared
        /// becomes 3, and each later alias line likewise leaves the sequence unbroken.
        /// </summary>
        Shared,
        SharedDesc,
        StartDate,
        StartDateDesc,
        EndDate,
        EndDateDesc,
        Duration,
        DurationDesc,
        Priority,
        PriorityDesc,
        LastEditor,
        LastEditorDesc,
        LastEdit,
        LastEditDesc,
        Email,
        EmailDesc,
        EmailASC = Email, EmailDESC = EmailDesc,
        Rights,
        RightsDesc,
        AdminASC = Rights, AdminDESC = RightsDesc,
        Size,
        SizeDesc,
        Completion,
        CompletionDesc,
        Serial,
        SerialDesc,
        LicenseCount,
        LicenseCountDesc,
        UserCount,
        UserCountDesc,
        Active,
        ActiveDesc,
        PrefDatacenter,
        PrefDatacenterDesc,
        DataCenterASC = PrefDatacenter, DataCenterDESC = PrefDatacenterDesc,
        Lastlogin,
        LastloginDesc,
        LastLoginASC = Lastlogin, LastLoginDESC = LastloginDesc,
        Controller,
        ControllerDesc,
        MachineNameASC = Controller, MachineNameDESC = ControllerDesc,
        Date,
        DateDesc,
        TimeASC = Date, TimeDESC = DateDesc,
        UserId,
        UserIdDesc,
        LoggedInAsASC = UserId, LoggedInAsDESC = UserIdDesc
    }
}
