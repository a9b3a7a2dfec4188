/*
 * Holds station status as integer switches where only the value 1 counts as set, and converts to
 * and from flag objects; FromFlags leaves Command empty.
 */
namespace OblaRo.Remote;

public sealed record LocalStatus(
    int OblaRo = 0,
    int NewVersion = 0,
    int Scanner = 0,
    string Command = "")
{
    public RemoteFlags Flags => new(OblaRo == 1, Scanner == 1, NewVersion == 1);
    public static LocalStatus FromFlags(RemoteFlags flags) =>
        new(flags.LoginDisabled ? 1 : 0, flags.UpdateRequested ? 1 : 0,
            flags.ScannerDisabled ? 1 : 0);
}
