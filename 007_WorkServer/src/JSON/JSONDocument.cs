/*
 * Serializable document description, filled by DocumentConverter: metadata goes out as attributes
 * of a document root element, and each part as a nested part element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using OnlineBase.JSON;
using OnlineBase.Model;
using StorageBase.Db.Model;

namespace WorkServer.JSON
{
	[XmlRoot("document")]
	public class JSONDocument : IJSONBase
	{
		[XmlAttribute("id")]
		public Guid Id { get; set; }

		[XmlAttribute("name")]
		public string Name { get; set; }

		[XmlAttribute("revision")]
		public int Revision { get; set; }

		[XmlAttribute("owner")]
		public Guid Owner { get; set; }

		[XmlAttribute("access")]
		public AccessType Access { get; set; }

		[XmlAttribute("modified")]
		public DateTime LastModified { get; set; }

		[XmlElement("part", Type = typeof(JSONDocumentPart))]
		public List<JSONDocumentPart> Parts { get; set; }

		public JSONDocument()
		{
			// Parts starts empty rather than null, so converters can add to it directly.
			Parts = new List<JSONDocumentPart>();
		}
	}
}
