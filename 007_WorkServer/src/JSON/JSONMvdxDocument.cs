/*
 * A JSONFile that serializes as a document element; the copy constructor defers to JSONFile's.
 */
using System.Xml.Serialization;
using StorageBase.JSON;

namespace WorkServer.JSON
{
	[XmlType("document")]
	public class JSONMvdxDocument : JSONFile
	{
		public JSONMvdxDocument()
		{

		}

		public JSONMvdxDocument(JSONFile copy) : base(copy)
		{

		}
	}
}
