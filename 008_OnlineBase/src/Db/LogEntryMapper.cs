/*
 * Row shape and DapperExtensions mapping for log rows stored in the Log4Net table.
 */
using System;
using DapperExtensions.Mapper;

namespace OnlineBase.Db
{
	public class LogEntry
	{
		public int Id { get; set; }
		public DateTime Date { get; set; }
		public int Level { get; set; }
		public string Server { get; set; }
		public string RequestId { get; set; }
		public string Message { get; set; }
		public string Url { get; set; }
		public string IP { get; set; }
	}

	public class LogEntryMapper : ClassMapper<LogEntry>
	{
		public LogEntryMapper()
		{
			Table("Log4Net");
			// Id maps to column ID but is marked as not a key, and AutoMap then maps the remaining
			// properties by name.
			Map(x => x.Id).Column("ID").Key(KeyType.NotAKey);
			AutoMap();
		}
	}
}
