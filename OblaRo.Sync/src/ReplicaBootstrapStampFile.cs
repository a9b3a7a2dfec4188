using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>A replica bootstrap stamp file's name and contents.</summary>
public sealed record ReplicaBootstrapStampFile(string FileName, byte[] Bytes);
