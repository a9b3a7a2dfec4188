namespace OblaRo.CustomerScreen;

/// <summary>
/// Waits before entering the promotion-only state after regular cart
/// content changes.
/// </summary>
internal sealed class PromotionIdleTiming
{
    private long contentChanged;

    public PromotionIdleTiming(long started)
    {
        contentChanged = started;
    }

    internal void ContentChanged(long now)
    {
        contentChanged = now;
    }

    /// <summary>
    /// Both the time since the last content change and the input idle time must reach 10000 before
    /// promotions show, with no payment pending and no checkout active. The code does not check the
    /// unit of `now`.
    /// </summary>
    internal bool CanShow(
        long now,
        uint inputIdleMilliseconds,
        bool paymentPending,
        bool checkoutActive)
    {
        return !paymentPending
            && !checkoutActive
            && now - contentChanged >= 10000
            && inputIdleMilliseconds >= 10000;
    }
}
