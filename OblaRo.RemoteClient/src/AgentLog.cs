/*
 * Appends timestamped diagnostic codes to a size-capped log file. It rotates full logs into
 * numbered archives and skips a code identical to the last one written.
 */
using System.Text.RegularExpressions;

namespace OblaRo.RemoteClient;

public sealed class AgentLog
{
    const long CapBytes = 262144; // 256 KB, three archives
    private string file;
    private readonly object gate = new();
    private string? previous;
    public AgentLog(string path) => file = path;
    public void Write(string code)
    {
        if(!Regex.IsMatch(code,"^[A-Z_]{1,40}$"))throw new ArgumentException("Invalid diagnostic code.");
        lock(gate)
        {
            // Only a consecutive repeat is dropped. The code is recorded only after a successful
            // append, so a failed write lets the same code retry.
            if(previous==code)return;
            try
            {
                if(File.Exists(file)&&new FileInfo(file).Length>=CapBytes)
                {
                    for(var index=3;index>=1;index--)
                    {
                        // Moving oldest first (.2 to .3, .1 to .2, then the live file to .1) keeps
                        // each move from overwriting a newer archive.
                        var source=index==1?file:file+"."+(index-1);
                        if(File.Exists(source))File.Move(source,file+"."+index,true); // overwrites the oldest archive
                    }
                }
                File.AppendAllText(file,DateTimeOffset.UtcNow.ToString("O")+" "+code+Environment.NewLine);
                previous=code;
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){} // never embed exception text
        }
    }
}
