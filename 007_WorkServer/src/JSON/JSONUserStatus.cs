/*
 * Extends JSONUser with a status attribute, online or missing, and a Platform value serialized as
 * an element.
 */
using System.Xml.Serialization;

namespace WorkServer.JSON
{
	[XmlRoot("user")]
	public class JSONUserStatus : JSONUser
	{
		public enum UserStatus
		{
			online,
			missing
		}

		public string Platform { get; set; }

		[XmlAttribute("status")]
		public UserStatus Status { get; set; }
	}
}
