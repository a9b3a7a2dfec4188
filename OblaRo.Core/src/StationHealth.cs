namespace OblaRo.Core;

/// <summary>A station's health state as shown to the operator.</summary>
/// <param name="Text">Short operator-facing state.</param>
/// <param name="Detail">Longer explanation of the state.</param>
/// <param name="Tone">Semantic foreground colour.</param>
public sealed record StationHealth(string Text, string Detail, StationHealthTone Tone = StationHealthTone.Neutral)
{
    /// <summary>
    /// Set with an initializer, since it is not a positional parameter; it is empty unless set.
    /// </summary>
    public string DeviceName { get; init; } = "";
}
