/*
 * Snapshot of customer display status; the state "Not active" counts as an error.
 */
namespace OblaRo.Connection;

public sealed record CustomerDisplayState(
    string State, string Detail, DateTimeOffset At,
    long Confirmed = 0, double Milliseconds = 0, bool Detected = false,
    string PrinterName = "", string PrinterPort = "")
{
    public bool HasError => State == "Not active";
}
