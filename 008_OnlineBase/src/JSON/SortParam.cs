using System.Web.Mvc;

namespace OnlineBase.JSON
{
    public enum SortParam
    {
        /// <summary>
        /// Numbering starts at 1, so 0 matches no sort. Each ascending option is odd and its Desc
        /// variant follows at +1, so add new options as adjacent pairs.
        /// </summary>
        Name = 1,
        NameDesc,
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
        Rights,
        RightsDesc,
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
        Lastlogin,
        LastloginDesc,
        Controller,
        ControllerDesc,
        Date,
        DateDesc,
        UserId,
        UserIdDesc
    }
}
