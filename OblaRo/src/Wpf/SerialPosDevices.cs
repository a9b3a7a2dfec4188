using System.IO.Ports;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// The station's serial scanner/scale (OriginalStationDevices): Core's PosSerialDeviceSession
/// over System.IO.Ports ports opened from the STATION settings.
/// </summary>
internal sealed class SerialPosDevices : IAsyncDisposable
{
    private readonly PosSerialDeviceSession _session;

    public SerialPosDevices(PosSerialInstallation installation,
        Action<PosSerialInput, PosSerialEvent> received, Action<PosSerialInput, bool, string> state)
        => _session = new PosSerialDeviceSession(installation, input => new Port(input), received, state);

    public Task ControlScannerAsync(PosScannerCommand command, CancellationToken cancellation)
        => _session.ControlScannerAsync(command, cancellation);

    /// <summary>Applies the installation's scanner control: the kiosk calls it only when the
    /// installation keeps the scanner inhibited, so the scanner is disabled.</summary>
    public Task ApplyScannerControlAsync(CancellationToken cancellation = default)
        => _session.ControlScannerAsync(PosScannerCommand.Disable, cancellation);

    public ValueTask DisposeAsync() => _session.DisposeAsync();

    /// <summary>One COM port; PARITY is System.IO.Ports' parity number, STOP 0 = one and 2 = two
    /// stop bits, FLOW H = RTS/CTS, S = XON/XOFF, N or none = no handshake.</summary>
    private sealed class Port(PosSerialInput input) : IPosSerialPort
    {
        private readonly SerialPort _port = new(input.Port.PortName, input.Port.BaudRate,
            (Parity)input.Port.ParityCode, input.Port.DataBits, input.Port.StopCode == 2 ? StopBits.Two : StopBits.One)
        {
            Handshake = (input.FlowCode ?? input.Port.FlowCode) switch
            {
                72 => Handshake.RequestToSend,
                83 => Handshake.XOnXOff,
                _ => Handshake.None,
            },
            ReadTimeout = 250,
            WriteTimeout = 1000,
            Encoding = System.Text.Encoding.Latin1,
        };

        public void Open() => _port.Open();

        public int Read(byte[] buffer)
        {
            try { return _port.Read(buffer, 0, buffer.Length); }
            catch (TimeoutException) { return 0; }
        }

        public void Write(string command) => _port.Write(command);

        public void DiscardInput() => _port.DiscardInBuffer();

        public void Dispose() => _port.Dispose();
    }
}
