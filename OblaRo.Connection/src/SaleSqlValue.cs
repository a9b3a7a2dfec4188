using FirebirdSql.Data.FirebirdClient;
namespace OblaRo.Connection;
/// <summary>One value destined for a Firebird SQL parameter.</summary>
public sealed record SaleSqlValue(string Column, FbDbType Type, object? Value, int Size = 0, byte Precision = 0, byte Scale = 0);
