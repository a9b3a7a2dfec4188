/*
 * Stages whole catalog tables in a temporary file so they can be written once and read back later
 * without holding them in memory. Write records each table's starting offset, then stores its
 * columns, keys, row count and type-tagged cell values. Read seeks to that offset and decodes the
 * same layout. The file is opened exclusively and is deleted when the stage is disposed.
 */
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Sync;

sealed class SyncCatalogStage:IDisposable
{
 private readonly FileStream file;
 /// <summary>
 /// Start position of each table in the file, keyed by exact table name. A second Write for the
 /// same name throws before anything is written.
 /// </summary>
 private readonly Dictionary<string,long> offsets=new(StringComparer.Ordinal);
 /// <summary>
 /// CreateNew with a fresh GUID name means an existing file is never reused. DeleteOnClose removes
 /// the file on Dispose.
 /// </summary>
 internal SyncCatalogStage(string directory)
 {Directory.CreateDirectory(directory);file=new(Path.Combine(directory,"catalog-stage-"+Guid.NewGuid().ToString("N")+".tmp"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,64*1024,FileOptions.DeleteOnClose);}
 internal void Write(string table,SyncColumn[] columns,string[] keys,IReadOnlyList<object[]> rows)
 {if(!offsets.TryAdd(table,file.Position))throw new InvalidDataException("Duplicate staged catalog.");using var writer=new BinaryWriter(file,System.Text.Encoding.UTF8,true);
  // The writer and reader are created with leaveOpen true, so disposing them does not close the
  // stage. Strings are length-prefixed, which lets Read take each part back in the same order.
  writer.Write(JsonSerializer.Serialize(columns));writer.Write(JsonSerializer.Serialize(keys));writer.Write(rows.Count);
  // The size limit is checked after each row, so writing stops at the first row that takes the
  // file past 256 MiB.
  foreach(var row in rows){if(row.Length!=columns.Length)throw new InvalidDataException("Invalid staged catalog width.");foreach(var value in row)Write(writer,value);if(file.Position>256L*1024*1024)throw new SyncReviewException("The initial catalog exceeds the bounded staging size. Prepare a verified replica snapshot."){Table=table};}
  writer.Flush();}
 internal (SyncColumn[] Schema,string[] Keys,IReadOnlyList<object[]> Rows) Read(string table)
 {file.Position=offsets[table];using var reader=new BinaryReader(file,System.Text.Encoding.UTF8,true);var columns=JsonSerializer.Deserialize<SyncColumn[]>(reader.ReadString())!;var keys=JsonSerializer.Deserialize<string[]>(reader.ReadString())!;
  var count=reader.ReadInt32();var rows=new List<object[]>(count);for(var i=0;i<count;i++){var row=new object[columns.Length];for(var j=0;j<row.Length;j++)row[j]=Read(reader);rows.Add(row);}return(columns,keys,rows);}
 /// <summary>
 /// Each value is written as a tag byte followed by its payload. Null and DBNull share tag 0, so
 /// both read back as DBNull. DateTime is stored through ToBinary so that its Kind survives the
 /// round trip.
 /// </summary>
 private static void Write(BinaryWriter w,object? v)
 {if(v is null or DBNull){w.Write((byte)0);return;}switch(v){case string x:w.Write((byte)1);w.Write(x);break;case short x:w.Write((byte)2);w.Write(x);break;case int x:w.Write((byte)3);w.Write(x);break;case long x:w.Write((byte)4);w.Write(x);break;case decimal x:w.Write((byte)5);w.Write(x);break;case double x:w.Write((byte)6);w.Write(x);break;case float x:w.Write((byte)7);w.Write(x);break;case DateTime x:w.Write((byte)8);w.Write(x.ToBinary());break;case TimeSpan x:w.Write((byte)9);w.Write(x.Ticks);break;case bool x:w.Write((byte)10);w.Write(x);break;case byte[] x:w.Write((byte)11);w.Write(x.Length);w.Write(x);break;case Guid x:w.Write((byte)12);w.Write(x.ToByteArray());break;default:throw new SyncReviewException("The initial catalog contains an unsupported staging value. Local rows were preserved.");}}
 /// <summary>
 /// An unknown tag means the file and the layout disagree, so reading throws instead of guessing.
 /// </summary>
 private static object? Read(BinaryReader r)=>r.ReadByte() switch{0=>DBNull.Value,1=>r.ReadString(),2=>r.ReadInt16(),3=>r.ReadInt32(),4=>r.ReadInt64(),5=>r.ReadDecimal(),6=>r.ReadDouble(),7=>r.ReadSingle(),8=>DateTime.FromBinary(r.ReadInt64()),9=>TimeSpan.FromTicks(r.ReadInt64()),10=>r.ReadBoolean(),11=>r.ReadBytes(r.ReadInt32()),12=>new Guid(r.ReadBytes(16)),_=>throw new InvalidDataException("Invalid staged catalog value.")};
 public void Dispose(){file.Dispose();}
}
