/*
 * Holds a log entry's source, action and XML text.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using Microsoft.Data.Sqlite;
namespace OblaRo.Sync;
public sealed record SyncLogRecord(string Source,string Action,string Xml);
