using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Reads the saved paid out of the record's operation back from the station journal, without
    /// the gate, so a publish that is still running does not hold the check up.
    /// </summary>
    public async Task<PaidOutRecord> ReadPaidOutDecisionAsync(PaidOutRecord record)
    {
        var store = _store ?? throw new InvalidOperationException("Reopen the sale workspace before continuing.");
        return await Task.Run(() => store.ReadPaidOut(record.Request.OperationId));
    }
}
