namespace OblaRo.Wpf;

internal static class LocalRecoveryEvents
{
    /// <summary>
    /// Static and readonly, so every caller locks the same single instance.
    /// </summary>
    private static readonly object Gate = new();
}
