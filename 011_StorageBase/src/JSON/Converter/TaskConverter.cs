/*
 * Maps a task record to JSONTask field by field. It attaches a minimal JSONFile that holds only
 * the linked file's id and name.
 */
using OnlineBase.Db;
using OnlineBase.JSON;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using System;

namespace StorageBase.JSON.Converter
{
    public class TaskConverter : OnlineBase.Converter.JsonConverter<MWTask>
    {
        public override IJSONBase ConvertToJson(MWTask from)
        {
            // The other JSONFile fields keep their defaults, such as Size 0 and the default
            // AccessType.
            JSONFile file = new JSONFile();
            file.Id = from.File_Id;
            // The name is read through a FileAction created from the task's file id, not from a
            // loaded File record.
            file.Name = new FileAction(from.File_Id).Name;
            return new JSONTask
            {
                ID = from.Id,
                Name = from.Name,
                StartDate = from.StartDate,
                EndDate = from.EndDate,
 
                Duration = from.Duration,
                DurationEditable = from.DurationEditable,
                Priority = from.Priority,
                StartDateEditable = from.StartDateEditable,
                EndDateEditable = from.EndDateEditable,
                PriorityEditable = from.PriorityEditable,
                Completion = from.Completion,
                CompletionEditable = from.CompletionEditable,
                IsActive = from.IsActive,
                Completed = from.Completed,
                File = file,
                RootPath = from.RootPath
            };
        }
    }
}
