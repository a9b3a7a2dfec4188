/*
 * Plays a short confirmation beep on a background thread and ignores any failure.
 */
namespace OblaRo.App;

internal static class PosWeightSound
{
    internal static void Confirm() => Task.Run(() =>
    {
        try { Console.Beep(2600, 140); }
        catch (Exception) { }
    });
}
