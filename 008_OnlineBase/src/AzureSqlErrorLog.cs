/*
 * Elmah SQL error log that reads its connection string from settings instead of the passed config.
 */
using System.Collections;
using System.Data.SqlClient;
using System.Transactions;
using Elmah;

namespace OnlineBase
{
	public class AzureSqlErrorLog : SqlErrorLog
	{
		public AzureSqlErrorLog(IDictionary config) : base(Settings.GetConnectionString("ElmahConnectionString"))
		{
		}
	}
}
