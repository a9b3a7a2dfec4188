namespace OblaRo.Core;

/// <summary>
/// One serial line as the STATION row stores it (PORT, BAUD, DATA, PARITY, STOP, FLOW): the port
/// and baud are indexes into the choices StationDeviceSettings offers, parity and stop are codes.
/// </summary>
public sealed record SerialReceiptSettings(int PortIndex, int BaudCode, int DataBits, int ParityCode, int StopCode)
{
    private static readonly int[] BaudRates = [110, 300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];

    public int? FlowCode { get; init; }

    /// <summary>The stored index is zero-based, so index 0 is COM1.</summary>
    public string PortName => "COM" + (PortIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public int BaudRate => BaudCode >= 0 && BaudCode < BaudRates.Length ? BaudRates[BaudCode] : 0;

    public void Validate()
    {
        if (PortIndex is < 0 or > 31 || BaudCode < 0 || BaudCode >= BaudRates.Length || DataBits is < 5 or > 8
            || ParityCode is < 0 or > 4 || StopCode is not (0 or 2) || FlowCode is not (null or 0 or 72 or 78 or 83))
            throw new InvalidOperationException("The serial port settings are invalid.");
    }
}
