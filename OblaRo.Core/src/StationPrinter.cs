namespace OblaRo.Core;

/// <summary>A configured station printer.</summary>
public sealed record StationPrinter(string Name, int VirtualPort, int SerialPortIndex);
