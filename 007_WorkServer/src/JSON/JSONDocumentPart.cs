/*
 * One document part as a part element with id, name, revision and type attributes;
 * DocumentPartConverter sets type to "bin" or "xml".
 */
using System;
using System.Xml.Serialization;
using OnlineBase.JSON;
using OnlineBase.Model;

namespace WorkServer.JSON
{
    [Serializable]
    [XmlType("part")]
    public class JSONDocumentPart : IJSONBase
    {
	    [XmlAttribute("id")]
	    public Guid Id { get; set; }

	    [XmlAttribute("name")]
	    public string Name { get; set; }

	    [XmlAttribute("revision")]
	    public int Revison { get; set; }

	    [XmlAttribute("type")]
	    public string Type { get; set; }
    }
}
