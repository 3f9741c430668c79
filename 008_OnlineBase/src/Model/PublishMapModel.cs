/*
 * Input shape for publishing a map: source file and container ids, owning user and email, file
 * name, tags, categories, description and language settings. It holds data only.
 */
using System;
using System.Collections.Generic;

namespace OnlineBase.Model
{
    public class PublishMapModel
    {
        public Guid FileId { get; set; }
        public List<String> Tags { get; set; }
        public Guid UserId { get; set; }
        public string Email { get; set; }
        public string Pub_Map_File_Name { get; set; }
        public Guid Container_Id { get; set; }
        public string Language { get; set; }
        public string Description { get; set; }
        public List<MapCategory> Categories { get; set; }
        public Guid MindView_File_Id { get; set; }
        public string PublishLanguage { get; set; }

    }
}
