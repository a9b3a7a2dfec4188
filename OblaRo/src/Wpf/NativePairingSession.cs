/*
 * Builds a pairing session from the connection's gateway, sale store path and pairing bootstrap
 * and accept callbacks, together with the worker manager's shared pairing gate, status and
 * activation routine.
 */
using OblaRo.Sync;
using OblaRo.App;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed class NativePairingSession : SyncPairingSession
{
    internal NativePairingSession(OriginalCommercialConnection connection,
        SyncBootstrap bootstrap, SyncRuntimeConfiguration runtime)
        : base(bootstrap, runtime, connection.Gateway, connection.SaleStorePath,
            connection.ReadPairingBootstrapAsync, connection.AcceptVerifiedPairing,
            OriginalSyncWorkerManager.ActivatePairingUnderGateAsync,
            OriginalSyncWorkerManager.PairingGate, OriginalSyncWorkerManager.PairingStatus)
    { }
}
