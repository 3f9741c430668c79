/*
 * Serializable folder description, written to XML as a folder element with id, name, owner and
 * access attributes. The child lists and ParentId are left out of XML but remain for JSON and the
 * recursive folder converter.
 */
using System;
using StorageBase.Db.Model;
using System.Xml.Serialization;
using OnlineBase.JSON;
using System.Collections.Generic;

namespace StorageBase.JSON {
    [XmlType(TypeName = "folder")]
    public class JSONFolder:IJSONBase {

        [XmlIgnore]
        public IList<JSONFolder> ChildFolders { get; set; }
        [XmlIgnore]
        public IList<JSONFile> ChildFiles { get; set; }

        [XmlAttribute("id")]
        public Guid Id { get; set; }
        [XmlIgnore]
        public Guid? ParentId { get; set; }
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("ownername")]
        public string OwnerName { get; set; }
        [XmlAttribute("owner")]
        public Guid UserId { get; set; }
        [XmlAttribute("access")]
        public AccessType Access { get; set; }
        [XmlAttribute("shared")]
        public bool Shared { get; set; }
        /// <summary>
        /// Having no XML attribute marker, this property is written as a child element.
        /// </summary>
        public Guid? Workspace_Id { get; set; }


        /// <summary>
        /// Both child lists start empty, so the converter can add to them without null checks.
        /// </summary>
        public JSONFolder() {
            this.ChildFolders = new List<JSONFolder>();
            this.ChildFiles = new List<JSONFile>();
        }
    }
}
