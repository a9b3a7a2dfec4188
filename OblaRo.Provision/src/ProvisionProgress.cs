using System.Text.Json;

namespace OblaRo.Provision;

/// <summary>
/// Progress of the installation. The last stage is always kept so a failure can name it; lines are
/// written only when the request asked for them, as one JSON object per line on standard error,
/// because standard output carries the single result.
/// </summary>
public static class ProvisionProgress
{
    public static bool Enabled { get; set; }
    public static string? Stage { get; private set; }

    public static void Report(string stage, string? name, long done, long total)
    {
        Stage = stage;
        if (!Enabled) return;
        Console.Error.WriteLine(JsonSerializer.Serialize(new { Stage = stage, Name = name, Done = done, Total = total }));
    }
}
