using System.Net;
using System.Net.Sockets;
using JalreraTerminal;

namespace OblaRo.Payments.Tests;

/// <summary>
/// A loopback peer that answers every framed request with one fixed reply body (ACKing the request
/// and reading the client's ACK), for replies the stand-in terminal never gives.
/// </summary>
internal sealed class ScriptedTerminal : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stop = new();

    public ScriptedTerminal(string replyBody)
    {
        listener.Start();
        // Accepts connections until Dispose cancels the token; that cancellation ends the loop
        // through the catch.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync(stop.Token);
                    // Each connection is served on its own task, so an open one never holds up the
                    // next accept.
                    _ = Task.Run(() => Serve(client, replyBody));
                }
            }
            catch (Exception) { }
        });
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    private static void Serve(TcpClient client, string replyBody)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    var frame = new List<byte>();
                    // Bytes before STX (0x02) are dropped. A frame is complete once the byte
                    // before the last is ETX (0x03), taking the one byte after ETX as well.
                    while (frame.Count < 3 || frame[^2] != 0x03)
                    {
                        var value = stream.ReadByte();
                        // The client closing the connection ends this session.
                        if (value < 0) return;
                        if (frame.Count > 0 || value == 0x02) frame.Add((byte)value);
                    }
                    // The request is ACKed (0x06) before the reply is written.
                    stream.WriteByte(0x06);
                    stream.Write(StandInTerminal.Frame(replyBody));
                    // Reads the client's ACK of the reply without checking its value.
                    stream.ReadByte();
                }
            }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the accept loop; stopping the listener frees the port.
        stop.Cancel();
        listener.Stop();
    }
}
