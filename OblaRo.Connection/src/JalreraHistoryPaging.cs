/*
 * Pages through the terminal's history from the highest index downward, at most ten records per
 * call, and returns a cursor to resume from. The first call reads record 0, falling back to record
 * 1. It takes the numbering base from that record's Record field and the total from its Matches
 * field; later calls rely on the cursor's copy of both. Each record must echo its requested index
 * and the same total, otherwise the page fails rather than mixing records from a history that
 * changed mid-read.
 */
using OblaRo.Core;
using System.Globalization;

namespace OblaRo.Connection;

/// <summary>
/// Reads full JALRERA history with bounded memory.
/// </summary>
public static class JalreraHistoryPaging
{
    public static async Task<JalreraHistoryPage> ReadAsync(JalreraHistoryCursor? cursor, Func<string, Task<JalreraHistoryItem?>> read, CancellationToken cancellation)
    {
        int recordBase;
        int total;
        var rows = new List<JalreraHistoryItem>();
        JalreraHistoryItem? first = null;

        int index;
        if (cursor is null)
        {
            cancellation.ThrowIfCancellationRequested();
            first = await read("0");
            if (first is null)
            {
                cancellation.ThrowIfCancellationRequested();
                first = await read("1");
            }
            if (first is null)
            {
                // Neither 0 nor 1 returned a record, so the result is an empty history with no
                // cursor and a total of 0.
                return new JalreraHistoryPage(rows, null, 0);
            }
            if (!int.TryParse(first.Record, out recordBase) || recordBase is < 0 or > 1 ||
                !int.TryParse(first.Matches, out total) || total is < 1 or > 9999)
            {
                throw new IOException("The PINPAD did not return a valid full-history index. Search by reference or refresh the history.");
            }
            // Example: base 1 and total 25 start at index 25. The pages cover 25–16 and 15–6, then
            // 5–1 with no cursor.
            index = recordBase + total - 1;
        }
        else
        {
            index = cursor.NextRecord;
            recordBase = cursor.RecordBase;
            total = cursor.TotalRecords;
            if (recordBase is < 0 or > 1 || total is < 1 or > 9999 || index < recordBase || index >= recordBase + total)
            {
                throw new ArgumentException("Refresh the PINPAD history before continuing.");
            }
        }

        while (index >= recordBase && rows.Count < 10)
        {
            cancellation.ThrowIfCancellationRequested();
            // On the first page, the base record already fetched is reused instead of being read
            // again. Pages started from a cursor read it afresh.
            var item = index == recordBase && first is not null ? first : await read(index.ToString(CultureInfo.InvariantCulture));
            if (item is null || !int.TryParse(item.Record, out var returnedRecord) || returnedRecord != index ||
                !int.TryParse(item.Matches, out var returnedTotal) || returnedTotal != total)
            {
                throw new IOException("The PINPAD history changed or a record could not be read. Refresh All transactions.");
            }
            rows.Add(item);
            index--;
        }
        cancellation.ThrowIfCancellationRequested();

        return new JalreraHistoryPage(
            rows,
            index >= recordBase ? new JalreraHistoryCursor(index, recordBase, total) : null,
            total);
    }
}
