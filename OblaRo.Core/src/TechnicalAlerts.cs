/*
 * Keeps a process-wide alert notice that is read and written through Volatile.
 */
namespace OblaRo.Core;

public static class TechnicalAlerts
{
    private static string notice="";

    public static string Notice=>Volatile.Read(ref notice);
    public static void Raise()
        =>Volatile.Write(ref notice,"Technical alert · Review Events");
    public static string Include(string text)
    {
        var alert=Notice;
        // The notice is appended only when it is set and not already in the text.
        return alert.Length!=0 && !text.Contains(alert,StringComparison.Ordinal)
            ? text+"  ·  "+alert
            : text;
    }
}
