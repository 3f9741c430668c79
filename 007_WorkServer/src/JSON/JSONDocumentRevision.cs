/*
 * A document revision: a document root with only id and revision attributes plus nested part
 * elements, without the name, owner, access or modification metadata.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using OnlineBase.JSON;
using OnlineBase.Model;


namespace WorkServer.JSON
{
	[XmlRoot("document")]
	public class JSONDocumentRevision : IJSONBase
	{
		[XmlAttribute("id")]
		public Guid Id { get; set; }

		[XmlAttribute("revision")]
		public int Revision { get; set; }

		[XmlElement("part", Type = typeof(JSONDocumentPart))]
		public List<JSONDocumentPart> Parts { get; set; }

		public JSONDocumentRevision()
		{
			Parts = new List<JSONDocumentPart>();
		}
	}
}
