/*
 * Serializable task data. Start date, end date, duration, priority and completion each come with a
 * flag saying whether they may be edited, alongside state flags, a root path and the related file.
 */
using System;
using OnlineBase.JSON;

namespace StorageBase.JSON {
    public class JSONTask:IJSONBase {
        public Guid ID { get; set; }
	    public JSONFile File { get; set; }
	    public string Name { get; set; }
	    public DateTime? StartDate { get; set; }
	    public DateTime? EndDate { get; set; }
	    public bool StartDateEditable { get; set; }
        public bool EndDateEditable { get; set; }
        public int? Duration { get; set; }
	    public bool DurationEditable { get; set; }
	    public int? Priority { get; set; }
	    public bool PriorityEditable { get; set; }
	    public int? Completion { get; set; }
	    public bool CompletionEditable { get; set; }
        public bool Completed { get; set; }
        public bool IsActive { get; set; }
        public string RootPath { get; set; }
    }
}
