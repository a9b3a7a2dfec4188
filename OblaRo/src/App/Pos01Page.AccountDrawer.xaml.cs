/*
 * Searches, selects and cancels customer account payments on the point-of-sale page. A search
 * writes a lookup request through disk, starts the sync process, then polls the local cache.
 * Choosing an account closes the drawer, requests its details and shows them in the lookup modal.
 * Cancelling queues the pending operation's id against the paired peer.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private async Task<IReadOnlyList<LookupItem<CustomerAccount>>> SearchAccountsAsync(
        string query, CancellationToken token)
    {
        await Task.Run(() => disk.RequestAccountLookup(query, 0), token);
        SyncProcessManager.Start(false);
        IReadOnlyList<CustomerAccount> results = Array.Empty<CustomerAccount>();
        // Polls up to 12 times, 400 ms apart (about 4.8 s), stopping early once results appear or
        // ReadAccountLookup returns null.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            results = await Task.Run(() => disk.FindCachedAccounts(query), token);
            if (results.Count > 0 || await Task.Run(disk.ReadAccountLookup, token) is null) break;
            await Task.Delay(400, token);
        }
        return results.Select(x => new LookupItem<CustomerAccount>(
            x, x.Name, $"#{x.CustomerId} · Balance ${x.Balance:0.00}")).ToArray();
    }
    private async void ChooseAccount(CustomerAccount chosen)
    {
        AccountDrawer.IsOpen = false;
        await Task.Run(() => disk.RequestAccountLookup("", chosen.CustomerId));
        // Falls back to the drawer's summary account when no cached detail exists for that id.
        var detailed = await Task.Run(() => disk.ReadCachedAccount(chosen.CustomerId)) ?? chosen;
        LookupModal.Present(Cast(detailed), KnownAccounts());
    }
    private async void CancelAccountPayment()
    {
        // Proceeds only while an account payment is pending and a peer is paired.
        if (session is not { AccountPaymentPending: true } || paired is null) return;
        var old = session.Current.PendingJalreraOperation!;
        await Task.Run(() => disk.QueueExistingAccountPayment(old.Request.OperationId, paired.Peer.ClientId));
        SyncProcessManager.Start();
        JalreraStatus.Text = "The cancel was recorded. It will be processed when the device connects.";
        await RefreshAsync();
    }
}
