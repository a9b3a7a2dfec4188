// Stand-in payment terminal, started by hand:
//   dotnet run --project stubs/JalreraTerminal -- --port 10009 --sn STANDIN0001
// It prints "LISTENING <port>" (port 0 picks a free one) and serves until Enter is pressed; with
// stdin closed it serves until killed.
using System.Globalization;

namespace JalreraTerminal;

public static class Program
{
    public static int Main(string[] args)
    {
        var port = 10009;
        var serial = "STANDIN0001";
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--sn": serial = args[i + 1]; break;
                default: Console.Error.WriteLine("usage: JalreraTerminal [--port N] [--sn SERIAL]"); return 2;
            }
        }
        using var terminal = new StandInTerminal(serial);
        Console.WriteLine("LISTENING " + terminal.Start(port).ToString(CultureInfo.InvariantCulture));
        if (Console.In.ReadLine() is null)
            Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
