namespace OnlineBase.Models
{
    public enum Applications
    {
        /// <summary>
        /// Demo and free-view kinds are negative, real applications positive.
        /// </summary>
        Public_Maps = -4,
        MVO_Freeview = -3,
        MWODemo = -2,
        ALTALIXDemo = -1,
        None = 0,
        SharedWorkspace = 10,
        MindViewOnline = 25,
    }
}
