// The old server's (V1) folder and file entries as WorkspaceMigration reads them from its XML replies
// (attributes as on the home element's "userid"); missing from the first commit, written for this project.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WorkServer.Migration.JSON
{
    [XmlRoot("folder")]
    public class JSONFolderV1
    {
        [XmlAttribute("id")] public string Id { get; set; }
        [XmlAttribute("name")] public string Name { get; set; }
        [XmlAttribute("userid")] public string UserId { get; set; }
        [XmlIgnore] public List<JSONFolderV1> ChildFolders { get; set; } = new List<JSONFolderV1>();
        [XmlIgnore] public List<JSONFileV1> ChildFiles { get; set; } = new List<JSONFileV1>();
    }

    [XmlRoot("file")]
    public class JSONFileV1
    {
        [XmlAttribute("id")] public string Id { get; set; }
        [XmlAttribute("name")] public string Name { get; set; }
        [XmlAttribute("userid")] public string UserId { get; set; }
        [XmlAttribute("parentid")] public string ParentId { get; set; }
        [XmlAttribute("binary")] public bool Binary { get; set; }
        [XmlAttribute("size")] public long Size { get; set; }
    }
}
