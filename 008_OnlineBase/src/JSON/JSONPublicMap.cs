/*
 * Property bag describing a published map for JSON output: identifiers, map type, view and
 * download counts, names, publish date and display strings.
 */
using System;

namespace OnlineBase.JSON
{
	public class JSONPublicMap : IJSONBase
	{
		public int Id { get; set; }
		public Guid Container_Id { get; set; }
		public MapType Map_Type { get; set; }
		public int ViewCount { get; set; }
		public int DownloadCount { get; set; }
		public string Name { get; set; }
		public DateTime PublishDate { get; set; }
		public string TimeAgo { get; set; }
		public Guid User_Id { get; set; }

		public string MapUrl { get; set; }
		public string UserName { get; set; }
		public string Title { get; set; }

		public string Description { get; set; }
	}
}
