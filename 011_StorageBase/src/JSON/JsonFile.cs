/*
 * Serializable file description used for JSON and, through the XML attributes, as a file element
 * with set attribute names. The modify time is held as Unix milliseconds in LastModifiedMili,
 * which XML ignores. LastModified converts it to and from a DateTime for the modified attribute.
 */
using System;
using StorageBase.Db.Model;
using System.Xml.Serialization;
using OnlineBase.JSON;

namespace StorageBase.JSON {
    [XmlType(TypeName = "file")]
    public class JSONFile : IJSONBase {
        private const long DateTimeTicksFromUnixEpoch = 621355968000000000L;

        [XmlAttribute("id")]
        public Guid Id { get; set; }
        [XmlAttribute("ownername")]
        public string OwnerName { get; set; }
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("size")]
        public long Size { get; set; }
        /// <summary>
        /// ParentId is left out of the XML output.
        /// </summary>
        [XmlIgnore]
        public Guid? ParentId { get; set; }
        [XmlAttribute("owner")]
        public Guid UserId { get; set; }
        [XmlIgnore]
        public long LastModifiedMili { get; set; }

        [XmlAttribute("modifiedby")]
        public string LastModifiedName { get; set; }
        [XmlAttribute("access")]
        public AccessType Access { get; set; }
        [XmlAttribute("shared")]
        public bool Shared { get; set; }
        /// <summary>
        /// Having no XML attribute marker, this property is written as a child element rather than
        /// an attribute.
        /// </summary>
        public Guid? Workspace_Id { get; set; }

        [XmlAttribute("hidden")]
        public bool Hidden { get; set; }

        [XmlAttribute("disabled")]
        public bool Disabled { get; set; }

        [XmlAttribute("CreateDate")]
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// Setting this property truncates the time to whole milliseconds, and reading it returns
        /// Kind Unspecified. Example: 15,000 ticks past the epoch is stored as 1 and reads back as
        /// 10,000 ticks past the epoch.
        /// </summary>
        [XmlAttribute("modified")]
        public DateTime LastModified {
            get {
                return new DateTime(this.LastModifiedMili * TimeSpan.TicksPerMillisecond + DateTimeTicksFromUnixEpoch);
            }
            set {
                LastModifiedMili = (value.Ticks - DateTimeTicksFromUnixEpoch) / TimeSpan.TicksPerMillisecond;
            }
        }

        public JSONFile() {

        }

        /// <summary>
        /// Copies another instance field by field; LastModified follows from the copied
        /// LastModifiedMili.
        /// </summary>
        public JSONFile(JSONFile copy) {
            this.Id = copy.Id;
            this.Name = copy.Name;
            this.OwnerName = copy.OwnerName;
            this.Size = copy.Size;
            this.ParentId = copy.ParentId;
            this.UserId = copy.UserId;
            this.LastModifiedMili = copy.LastModifiedMili;
            this.LastModifiedName = copy.LastModifiedName;
            this.Access = copy.Access;
            this.Hidden = copy.Hidden;
            this.Disabled = copy.Disabled;
            this.Shared = copy.Shared;
            this.CreateDate = copy.CreateDate;
        }
    }
}
