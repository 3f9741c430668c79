/*
 * A user's home view: a home root element with user id, display name and email attributes and the
 * top-level folders as folder elements.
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
	[XmlRoot("home")]
	public class JSONHome : IJSONBase
	{
		[XmlAttribute("userid")]
		public string UserId { get; set; }

		[XmlAttribute("username")]
		public string UserDisplayName { get; set; }

		[XmlAttribute("email")]
		public string UserEmail { get; set; }

		[XmlElement("folder", Type = typeof(JSONFolder))]
		public List<JSONFolder> Folders { get; set; }

		public JSONHome()
		{
			// Starts empty, so folders can be appended directly.
			Folders = new List<JSONFolder>();
		}

	}
}
