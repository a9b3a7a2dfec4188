/*
 * Maps initial catalog rows from a source schema onto a destination schema. It keeps the source
 * columns that exist at the destination and are not computed there, in source order. It rejects a
 * missing or computed key column, differing column types (codes 14 and 37 count as
 * interchangeable), a null in a required field, and text longer than the destination length. It
 * returns the destination columns, the narrowed rows, and a schema plan for the destination
 * columns that receive no value.
 */
using System.Globalization;using OblaRo.Core;
namespace OblaRo.Sync;
internal static class SyncCatalogProjection
{
 internal static (SyncColumn[] Schema,IReadOnlyList<object?[]> Rows,SyncSchemaPlan Extra) Project(string table,IReadOnlyList<SyncColumn> source,IReadOnlyList<SyncColumn> destination,string[] keys,IReadOnlyList<object?[]> rows)
 {
  Dictionary<string,SyncColumn>destinationByName=destination.ToDictionary(c=>c.Name,StringComparer.Ordinal);
  // Every key must be a writable destination column, or rows could not be matched.
  foreach(string key in keys)if(!destinationByName.TryGetValue(key,out SyncColumn? column)||column.Computed)throw new SyncReviewException("An initial catalog identity is missing at the destination."){Table=table,Field=key};
  (SyncColumn Column,int Index)[] selected=source.Select((c,i)=>(c,i)).Where(x=>destinationByName.TryGetValue(x.c.Name,out SyncColumn? d)&&!d.Computed).ToArray();
  // Only columns absent at the destination are traced. Computed destination columns are dropped
  // without a trace entry.
  foreach(SyncColumn omitted in source.Where(c=>!destinationByName.ContainsKey(c.Name))) SyncTransactionTrace.Record("Schema",table,omitted.Name,"OMITTED · FIELD ABSENT AT DESTINATION","");
  SyncColumn[] columns=selected.Select(x=>destinationByName[x.Column.Name]).ToArray();
  foreach(((SyncColumn Column,int),SyncColumn) pair in selected.Zip(columns))
   if(pair.Item1.Column.Type!=pair.Item2.Type && !((pair.Item1.Column.Type==14||pair.Item1.Column.Type==37)&&(pair.Item2.Type==14||pair.Item2.Type==37)))throw new SyncReviewException("The initial catalog field types differ. No source values were converted or truncated."){Table=table,Field=pair.Item2.Name};
  object?[][] output=rows.Select(row=>selected.Select(x=>row[x.Index]).ToArray()).ToArray();
  // For example, a 12-character string for a type 14 column of length 10 is rejected. Numeric
  // values are passed through the column's Parameter call with the result discarded, so any
  // exception it raises stops the projection.
  foreach(object?[] row in output)for(int i=0;i<columns.Length;i++){SyncColumn destinationColumn=columns[i];object? value=row[i];if(value is DBNull&&destinationColumn.Required||value is string text&&(destinationColumn.Type==14||destinationColumn.Type==37)&&text.Length>destinationColumn.Length)throw new SyncReviewException("An initial catalog value does not fit the destination field."){Table=table,Field=destinationColumn.Name};if(value is decimal or short or int or long)destinationColumn.Parameter("@check",Convert.ToString(value,CultureInfo.InvariantCulture),false,false);}
  // The plan covers the destination columns that the projection leaves without values.
  SyncSchemaPlan plan=SyncSchemaPlan.Create(table,true,new Dictionary<string,string>(),destination.Where(c=>!columns.Any(x=>x.Name==c.Name)).ToArray());
  foreach(SyncFieldDecision decision in plan.Decisions)SyncTransactionTrace.Record("Schema",table,decision.Field,decision.Resolution,"");
  return(columns,output,plan);
 }
}
