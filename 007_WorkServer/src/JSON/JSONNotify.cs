/*
 * Notification payload written by hand through IXmlSerializable: a revision attribute, a users
 * element holding serialized user statuses, then each part as a raw XML string. It can only be
 * written; reading throws.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using OnlineBase.JSON;
using StorageBase.Db.Model;

namespace WorkServer.JSON
{
	[XmlRoot("document")]
	public class JSONNotify : IJSONBase, IXmlSerializable
	{
		public Guid Id { get; set; }
		public int Revision { get; set; }

		public List<JSONUserStatus> Users { get; set; }
		
		public List<string> PartsXml { get; set; }

		public JSONNotify()
		{
			PartsXml = new List<string>();
			Users = new List<JSONUserStatus>();
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			throw new NotSupportedException();
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteAttributeString("revision", Revision.ToString());

			writer.WriteStartElement("users");
			// The empty namespace mapping keeps xmlns declarations off each user element.
			var usersSerializer = new XmlSerializer(typeof(JSONUserStatus));
			var nspace = new XmlSerializerNamespaces();
			nspace.Add("", "");
			foreach (var u in Users)
			{
				usersSerializer.Serialize(writer, u, nspace);
			}
			writer.WriteEndElement();

			foreach (var part in PartsXml)
			{
				// Each string is copied verbatim, so it must already be well-formed XML; a line
				// break separates the parts.
				writer.WriteRaw(part);
				writer.WriteRaw("\r\n");
			}
		}
	}
}
