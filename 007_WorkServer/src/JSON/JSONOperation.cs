/*
 * One client edit read from XML: the operation attribute picks new, delete or change, OId gives
 * the element id, and the element text becomes Data. Writing emits nothing.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using OnlineBase.JSON;
using OnlineBase.Model;

namespace WorkServer.JSON
{
	public class JSONOperation : IXmlSerializable
	{
		public enum EOperation
		{
			[XmlEnum("new")]
			newobj,
			[XmlEnum("delete")]
			delete,
			[XmlEnum("change")]
			change
		}

		[XmlAttribute("OId")]
		public Guid ElementId { get; set; }

		[XmlAttribute("operation")]
		public EOperation Operation { get; set; }

		public string Data { get; set; }

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			// A value other than the three known strings leaves Operation unchanged, which is
			// newobj on a fresh instance.
			switch (reader.GetAttribute("operation"))
			{
				case "new":
					Operation = EOperation.newobj;
					break;
				case "delete":
					Operation = EOperation.delete;
					break;
				case "change":
					Operation = EOperation.change;
					break;
			}

			// Guid.Parse throws when OId is missing or not a GUID.
			ElementId = Guid.Parse(reader.GetAttribute("OId"));

			Data = reader.ReadElementContentAsString();
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			
		}
	}
}
