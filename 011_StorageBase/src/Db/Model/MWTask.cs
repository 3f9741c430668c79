using OnlineBase.Model;
using System;

namespace StorageBase.Db.Model
{
    /// <summary>
    /// A task branch of a mind map file; each value has a flag saying whether users may edit it.
    /// </summary>
    public class MWTask : IModelBase, SelfTestDBModel
    {
        public Guid Id { get; set; }
        public Guid File_Id { get; set; }
        public string Name { get; set; }
        public string RootPath { get; set; }
        public bool IsActive { get; set; }
        public bool Completed { get; set; }
        public DateTime? StartDate { get; set; }
        public bool StartDateEditable { get; set; }
        public DateTime? EndDate { get; set; }
        public bool EndDateEditable { get; set; }
        public int? Duration { get; set; }
        public bool DurationEditable { get; set; }
        public int? Priority { get; set; }
        public bool PriorityEditable { get; set; }
        public int? Completion { get; set; }
        public bool CompletionEditable { get; set; }
    }
}
