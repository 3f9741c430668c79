namespace OnlineBase.Models
{
    public enum Applications
    {
        /// <summary>
        /// Demo and free-view kinds are negative, real applications positive.
        /// </summary>
        Public_Maps = -4,
        MVO_Freeview = -3,
        Free = MVO_Freeview,
        MWODemo = -2,
        // Other names of the MVO demo (SQL: ApplicationId -2).
        MVODemo = MWODemo, DemoMatchBoardViewer = MWODemo, WAMVOA = MWODemo, CBWebAccount = MWODemo,
        ALTALIXDemo = -1,
        // Other names of the ALTALIX demo (SQL: ApplicationId -1).
        DemoMatchMakingSystem = ALTALIXDemo, WAWA = ALTALIXDemo,
        None = 0,
        // No application given.
        NONE = None, Undefined = None, Undefine = None, Unknown = None, All = None,
        SharedWorkspace = 10,
        // Other names of ALTALIX / Shared Workspace (SQL: ApplicationId 10).
        ALTALIX = SharedWorkspace, SW = SharedWorkspace, MatchMakingSystem = SharedWorkspace, WA = SharedWorkspace,
        CleverbridgeALTALIX = SharedWorkspace, LicensePortal = SharedWorkspace, SmallWhiteSpace = SharedWorkspace,
        OTHER = SharedWorkspace, Configuration = SharedWorkspace, Admin = SharedWorkspace, PelvilinVideoOnline = SharedWorkspace,
        MindViewOnline = 25,
        // Other names of MVO / MindView Online (SQL: ApplicationId 25).
        MVO = MindViewOnline, MV = MindViewOnline, MatchBoard = MindViewOnline, MVOA = MindViewOnline,
        CleverbridgeMVO = MindViewOnline, RISMVO = MindViewOnline, Orderportal = MindViewOnline, MVOTools = MindViewOnline,
        Mvobasic = MindViewOnline, Mvototal = MindViewOnline, AlwaysOn_oldlosen = MindViewOnline,
    }
}
