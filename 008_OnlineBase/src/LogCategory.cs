/*
 * Categories count up from None (0) in declaration order, with All set to -1; LogType values rise
 * from Debug to Fatal, and Audit and None sit above them.
 */
namespace OnlineBase
{
    public enum LogCategory
    {
        All = -1,
        None = 0,
        Meeting = 1,
        Task,
        User,
        Agenda,
        UserGroup,
        UserLabel,
        SecurityRole,
        Outlook,
        Project,
        MeetingAttribute,
        TopicStatus
    }

    public enum LogType
    {
        Debug = 20000,
        Info = 30000,
        Warn = 50000,
        Error = 60000,
        Fatal = 100000,
        Audit = 110000,
        None = 500000,
    }
}
