/*
 * Folder listing with the folder's identity, owner name, owner id and access level as attributes.
 * Its child folders, files and documents appear as repeated folder, file and document elements.
 * The owner id is written under the attribute name owner, not userid.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using OnlineBase.JSON;
using OnlineBase.Model;
using StorageBase.Db.Model;
using StorageBase.JSON;

namespace WorkServer.JSON
{
	[XmlType("folderlist")]
	public class JSONFolderList : IJSONBase
	{
		[XmlAttribute("id")]
		public Guid Id { get; set; }

		[XmlAttribute("name")]
		public string Name { get; set; }

		[XmlAttribute("ownername")]
		public string OwnerName { get; set; }

		[XmlAttribute("owner")]
		public Guid UserId { get; set; }

		[XmlAttribute("access")]
		public AccessType Access { get; set; }

		[XmlElement("folder", Type = typeof(JSONFolder))]
		public List<JSONFolder> Folders { get; set; }

		[XmlElement("file", Type = typeof (JSONFile))]
		public List<JSONFile> Files { get; set; }

		[XmlElement("document", Type = typeof(JSONMvdxDocument))]
		public List<JSONMvdxDocument> Documents { get; set; }

		/// <summary>
		/// All three lists start empty, so callers can append entries without null checks.
		/// </summary>
		public JSONFolderList()
		{
			Folders = new List<JSONFolder>();
			Files = new List<JSONFile>();
			Documents = new List<JSONMvdxDocument>();
		}
	}
}
