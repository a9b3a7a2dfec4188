/*
 * Holds a reason, table, field and count for one financial omission.
 */
namespace OblaRo.Connection;

using System.Collections.Concurrent;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

internal sealed record FinancialOmission(string Reason, string Table, string Field, int Count);
