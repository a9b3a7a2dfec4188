/*
 * Collects a numeric login code one key at a time, up to 17 digits. It records a Stopwatch
 * timestamp on every key press and on Clear.
 */
using System.Diagnostics;

namespace OblaRo.Core;

public sealed class LoginCodeBuffer
{
    public const int MaximumLength = 17;
    public string Text { get; private set; } = "";
    public long LastActivityTimestamp { get; private set; } = Stopwatch.GetTimestamp();

    public bool KeyPress(int code)
    {
        LastActivityTimestamp = Stopwatch.GetTimestamp();
        // Enter reports a complete code only when at least one digit is held. Code 127 removes the
        // last digit. Other keys, and digits past the limit, are ignored.
        if (code == '\r') return Text.Length > 0;
        if (code is >= '0' and <= '9' && Text.Length < MaximumLength) Text += (char)code;
        else if (code == 127 && Text.Length > 0) Text = Text[..^1];
        return false;
    }

    public void Clear()
    {
        Text = "";
        LastActivityTimestamp = Stopwatch.GetTimestamp();
    }
}
