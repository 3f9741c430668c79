/*
 * Maps a user to a user element whose id, name and email are written as XML attributes.
 */
using OnlineBase.JSON;
using System;
using System.Xml.Serialization;

namespace WorkServer.JSON
{
    [XmlRoot("user")]
    public class JSONUser : IJSONBase
    {
        [XmlAttribute("id")]
        public Guid Id { get; set; }

        [XmlAttribute("name")]
        public string DisplayName { get; set; }

        [XmlAttribute("email")]
        public string EMail { get; set; }
    }
}
