/*
 * Passes transaction-diagnosis explanations through to the shared sync library.
 */
namespace OblaRo.SyncMonitor;

internal static class TransactionDiagnosis
{
    internal static string Explain(OblaRo.Sync.SyncDebugAttempt attempt)
        => OblaRo.Sync.SyncTransactionDiagnosis.Explain(attempt);
}
