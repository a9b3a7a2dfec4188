/*
 * Runs a background loop that, right away and then every three seconds until cancelled, reads up
 * to 20 pending kitchen sources from the SQLite store. Each source is turned into kitchen
 * submissions and posted to that source's kitchen display endpoint. A source is marked complete
 * only after all its submissions succeed; otherwise the failure is recorded against it.
 */
using System.Net.Http;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    private async Task RunKitchenDisplayLoopAsync(SqliteSaleStore disk, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            // The do-while runs a first pass before waiting for the first tick.
            do
            {
                try
                {
                    foreach (var source in disk.ReadKitchenSources(20))
                    {
                        // Stops mid-batch without recording anything, so unprocessed sources stay
                        // pending.
                        if (token.IsCancellationRequested) return;
                        try
                        {
                            var connection = await ReadKitchenDisplayConnection(source.DestinationId).ConfigureAwait(false);
                            var submissions = KitchenProjection.FromSale(source.PreparationSnapshot, source.OperationId, connection.StoreId,
                                source.Source, null, source.OrderNumber, source.KitchenPaymentState ?? (source.Paid ? "Paid" : "Unpaid"));
                            using var kitchen = new KitchenHttpClient(connection.Endpoint, connection.AccessKey);
                            foreach (var submission in submissions)
                            {
                                using var submitCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                                // Each submission gets its own 8-second limit, linked so loop
                                // cancellation still aborts it. A timeout alone does not match the
                                // cancellation filter and falls to the general failure handler.
                                submitCancellation.CancelAfter(TimeSpan.FromSeconds(8));
                                await kitchen.SubmitAsync(submission, submitCancellation.Token).ConfigureAwait(false);
                            }
                            disk.CompleteKitchenSource(source.Id);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                        catch (Exception ex)
                        {
                            // Only authenticated 400, 409 or 422 responses count as rejections for
                            // review. Other errors, such as a 500 or a timeout, stay pending.
                            var reject = ex is KitchenRemoteException remote && remote.Authenticated
                                && remote.StatusCode is 400 or 409 or 422;
                            disk.RecordKitchenSourceFailure(source.Id, ex.GetType().Name, reject);
                            PaidSaleDiagnostics.Record("Kiosk.KitchenDisplayDelivery", source.Snapshot.Header.SaleId, "",
                                reject ? "Review" : "Pending", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures reading the batch itself, so the loop keeps ticking.
                    PaidSaleDiagnostics.Record("Kiosk.KitchenDisplayWorker", Guid.Empty, "", "Pending", ex);
                }
            }
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
