/*
 * Supplies a tick interval, a table name and field names, plus callbacks for ready SQL and before
 * sending.
 */
using System;

namespace OnlineBase
{
    public interface iServerStatHandler
    {
        TimeSpan TickTime { get; }
        string DateField { get; }
        string DurationField { get; }
        string TableName { get; }

        void SqlReady(string sql);
        void OnBeforeSend();
    }
}
