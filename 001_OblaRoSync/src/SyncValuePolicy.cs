namespace OblaRo.Sync;

internal static partial class SyncValuePolicy
{
}
