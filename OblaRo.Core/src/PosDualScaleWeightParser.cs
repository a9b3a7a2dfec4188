/*
 * Keeps the latest scale reading for lock-free sharing between a serial receiver and readers.
 * Receive turns each serial event into a PosLiveWeight, counts repeated identical stable LB
 * readings and records when the run began, then publishes the result with a compare-and-swap. Read
 * returns the held weight and Clear drops it. PosLiveWeight.IsUsable then combines stability
 * confirmation, freshness, unit and state.
 */
namespace OblaRo.Core;

public sealed record PosLiveWeight(decimal Gross, DateTimeOffset ReceivedAt) {
    public bool StabilityConfirmed { get; init; } = true;
    public PosScaleReadingState State { get; init; }
    public string Unit { get; init; } = "LB";
    /// <summary>
    /// True for states that carry a number worth showing, including below-zero and unsupported-unit
    /// readings that IsUsable rejects.
    /// </summary>
    public bool HasDisplayWeight => State is PosScaleReadingState.BelowZero or PosScaleReadingState.Stable
        or PosScaleReadingState.Zero or PosScaleReadingState.UnsupportedUnit;
    /// <summary>
    /// Usable only when the reading is steady, at most two seconds old, in LB, and in the Stable or
    /// Zero state.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) => StabilityConfirmed && IsFresh(now) && Unit == "LB"
        && State is PosScaleReadingState.Stable or PosScaleReadingState.Zero;
    /// <summary>
    /// Also rejects a gross outside 0 to 999 and any reading stamped later than now.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => Gross >= 0 && Gross <= 999
        && now >= ReceivedAt && now - ReceivedAt <= TimeSpan.FromSeconds(2);
}

public sealed class PosSerialWeightMailbox(bool confirmSteadyWeight = false) {
    private sealed record Reading(PosLiveWeight Weight, int StableCount,
        DateTimeOffset StableSince);
    private bool confirmSteadyWeight = confirmSteadyWeight;
    private Reading? latest;

    public PosLiveWeight? Read() => Volatile.Read(ref latest)?.Weight;
    public void Clear() => Interlocked.Exchange(ref latest, null);

    public void Receive(PosSerialEvent item, DateTimeOffset receivedAt) {
        // Frame errors leave the held reading untouched.
        if (item.Kind == PosSerialEventKind.FrameError) return;
        // A non-weight event in the Stable state drops the held reading, so callers stop seeing a
        // stale weight.
        if (item.Kind != PosSerialEventKind.Weight && item.State == PosScaleReadingState.Stable) {
            Clear();
            return;
        }
        Reading? previous;
        Reading desired;
        // Each retry re-reads latest, so the run count is always built on the reading that the
        // swap replaces.
        do {
            previous = Volatile.Read(ref latest);
            bool weight = item.Kind == PosSerialEventKind.Weight && item.Unit == "LB"
                && item.State is PosScaleReadingState.Stable or PosScaleReadingState.Zero;
            bool repeated = weight && previous is not null && previous.StableCount > 0
                && previous.Weight.Gross == item.Weight && previous.Weight.Unit == item.Unit
                && receivedAt > previous.Weight.ReceivedAt && previous.Weight.IsFresh(receivedAt);
            // The count runs 1, 2, 3 and then stays at 3 for repeats. For example, equal LB
            // weights at 0, 300 and 700 ms give counts 1, 2 and 3, with since fixed at 0.
            int count = !weight ? 0 : repeated ? Math.Min(3, previous!.StableCount + 1) : 1;
            var since = repeated ? previous!.StableSince : receivedAt;
            // Without confirmSteadyWeight, every reading is confirmed. With it, the 700 ms reading
            // above passes (three readings, 700 ≥ 600 ms), while a third reading at 500 ms waits
            // for a later repeat.
            bool confirmed = !confirmSteadyWeight || weight && count >= 3
                && receivedAt - since >= TimeSpan.FromMilliseconds(600);
            desired = new(new PosLiveWeight(item.Weight, receivedAt) {
                State = item.State, Unit = item.Unit, StabilityConfirmed = confirmed}, count, since);
        } while (!ReferenceEquals(
            Interlocked.CompareExchange(ref latest, desired, previous), previous));
    }
}
