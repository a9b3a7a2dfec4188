/*
 * Gets the station's register ready for a sale, with a commercial mode and a practice mode.
 * Commercial mode reads the saved register off the UI thread. It then either reuses the mounted
 * sale screen or opens or changes the register, and then reconfigures sale settings and renders.
 * Practice mode saves the opening cash through the store and lets the user retry after unexpected
 * failures. Both methods return false when a precondition fails or the user cancels the
 * starting-cash dialog. They share the store and session fields and update commercialRegister,
 * commercialNumbers and practiceRegisterReady.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Connection;
using OblaRo.Sync;
using OblaRo.Kitchen;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Returns false if the page is not commercial, if the store or session is missing, if a saved
    /// register is not Open, or if a dialog is cancelled. When changeOpening is true, the user is
    /// always asked for starting cash. When it is false and a register exists, the method only
    /// refreshes settings and may skip re-rendering.
    /// </summary>
    private async Task<bool> EnsureCommercialRegisterAsync(bool changeOpening, bool reusePendingInitialLayout = false, bool reuseMountedLayout = false)
    {
        if (!Commercial || store == null || session == null)
        {
            return false;
        }

        // Both values are captured before the awaited read so that RefreshReason can tell whether
        // the register or the current sale changed meanwhile.
        CommercialRegister previousRegister = commercialRegister;
        SaleSnapshot previousSnapshot = session.Current;
        Stopwatch timer = Stopwatch.StartNew();
        var disk = store;
        CommercialRegister register = await Task.Run<CommercialRegister>(disk.ReadCommercialRegister);
        UiDiagnostics.Record("Payment register read", null, timer.Elapsed.TotalMilliseconds);

        // The field is updated even for a register that is not Open, so later code sees the
        // register that is waiting to close.
        commercialRegister = register;
        if (register != null && register.State != CommercialRegisterState.Open)
        {
            Status("Finish the saved register close in Register Report before starting another sale.", false);
            return false;
        }

        if (register != null && !changeOpening)
        {
            timer.Restart();
            await session.ConfigureSaleSettingsAsync();
            await ContinueInactivePinpadAsync();
            UiDiagnostics.Record("Payment sale settings checked", null, timer.Elapsed.TotalMilliseconds);
            // Kiosk mode needs only the web view to be loaded with a handler. Normal mode needs
            // both the right panel and the code entry.
            bool reusableKiosk = root != null
                && root.IsLoaded
                && root.Handler != null
                && (Kiosk
                    ? kioskWeb != null
                        && kioskWeb.IsLoaded
                        && kioskWeb.Handler != null
                    : normalRight != null
                        && normalRight.IsLoaded
                        && normalRight.Handler != null
                        && codeEntry != null
                        && codeEntry.IsLoaded
                        && codeEntry.Handler != null);
            // This second route to reuse applies only to a non-kiosk first layout that is still
            // mounting. It also needs this page to be the window's page and root to be the
            // prepared main root.
            bool reusableContainer = reusePendingInitialLayout
                && !Kiosk
                && !loading
                && active
                && ReferenceEquals(Window?.Page, this)
                && root.Parent != null
                && ReferenceEquals(preparedMainRoot, root);
            bool reusable = reusableKiosk || reusableContainer;
            var refreshReason = SaleMainReuse.RefreshReason(
                reuseMountedLayout,
                previousRegister,
                register,
                ReferenceEquals(previousSnapshot, session.Current),
                reusable);
            // This logs only when the mounting container, and not the loaded controls, made the
            // screen reusable.
            if (refreshReason is null && !reusableKiosk && reusableContainer)
            {
                UiDiagnostics.Record("Initial Main reused while mounting");
            }
            timer.Restart();
            if (refreshReason is not null)
            {
                UiDiagnostics.Record("Payment Main refresh reason · " + refreshReason);
                Render();
            }
            UiDiagnostics.Record(refreshReason is null ? "Payment Main reused" : "Payment Main refreshed", null, timer.Elapsed.TotalMilliseconds);
            return true;
        }

        if (commercialNumbers == null)
        {
            // The number store is created once, on a background thread, and kept in the field for
            // later calls.
            commercialNumbers = await Task.Run(() => new CommercialNumberStore(Path.Combine(AppContext.BaseDirectory, "Data", "commercial-numbers.sqlite")));
        }

        CommercialNumberSeed seed = null;
        decimal amount;
        if (register == null)
        {
            // The seed read is cancelled after 20 seconds. The token source is disposed when this
            // block ends.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20.0));
            seed = await Task.Run(() => ReadSaleNumberSeed(timeout.Token));
            // Without changeOpening, the seed's fixed opening cash is used and no prompt appears.
            amount = seed.FixedOpeningCash;
            if (changeOpening)
            {
                var dialog = new NumericEntryDialog("Cash in the drawer before sales · Enter 0 for an empty drawer", 0m, PosNumericMode.Price, false, 0m, "Starting Cash Amount", false, 9999999.99m);
                await ShowDialogAsync(dialog);
                decimal? entered = await dialog.Answer;
                if (!entered.HasValue)
                {
                    return false;
                }
                amount = entered.Value;
            }
            // A fresh Guid reserves a new closeout number before the register is opened with it.
            CommercialCloseoutNumber number = await Task.Run(() => commercialNumbers.ReserveCloseout(Guid.NewGuid(), seed));
            commercialRegister = await Task.Run(() => disk.OpenCommercialRegister(number, cashier.Id, amount));
        }
        else
        {
            // The prompt is prefilled with the current opening cash. Entries are capped at
            // 9999999.99.
            var dialog = new NumericEntryDialog("Starting cash for this station's open register", register.OpeningCash, PosNumericMode.Price, false, 0m, "Starting Cash Amount", false, 9999999.99m);
            await ShowDialogAsync(dialog);
            decimal? entered = await dialog.Answer;
            if (!entered.HasValue)
            {
                return false;
            }
            amount = entered.Value;
            // The command carries the register id and the Revision from the read above, together
            // with a new Guid.
            var request = new OpeningCashCommand(Guid.NewGuid(), stationNumber, cashier.Id, register.Number.RegisterId, register.Revision, amount);
            commercialRegister = await Task.Run(() => disk.ChangeCommercialOpening(request));
        }

        // Unlike the reuse path, opening or changing a register always re-renders and reports the
        // amount.
        await session.ConfigureSaleSettingsAsync();
        await ContinueInactivePinpadAsync();
        Render();
        Status("Register open · Starting cash $" + N(amount, "0.00"), false);
        return true;
    }

    /// <summary>
    /// Runs only when catalog is null. The practiceRegisterReady flag caches whether an open
    /// practice register was found or saved.
    /// </summary>
    private async Task<bool> EnsurePracticeRegisterAsync(bool changeOpening)
    {
        if (catalog != null || store == null || session == null)
        {
            return false;
        }

        // The cached flag skips the disk read on repeat calls that do not change the opening cash.
        if (practiceRegisterReady && !changeOpening)
        {
            return true;
        }

        var disk = store;
        PracticeRegister register = await Task.Run(() => disk.ReadOpenRegister(stationNumber, cashier.Id));
        practiceRegisterReady = register != null;
        if (register != null && !changeOpening)
        {
            return true;
        }

        if (register == null)
        {
            var header = session.Current.Header;
            string status = header.Status;
            // Example: status "Open" with Cash.Received of 5 blocks opening. It returns true when
            // no change was asked for, so the restored sale can go on, and false otherwise.
            bool settled = status == "CashSettled" || status == "TenderSettled";
            if (!settled && (header.Tenders?.Received > 0m || header.Cash?.Received > 0m))
            {
                Status("Finish the restored partial payment before opening a new practice register.", false);
                return !changeOpening;
            }
        }

        // When no change is requested, a new practice register opens with 0 and no prompt.
        decimal? opening = 0m;
        if (changeOpening)
        {
            var dialog = new NumericEntryDialog("Cash in the drawer before sales · Enter 0 for an empty drawer", register?.OpeningCash ?? 0m, PosNumericMode.Price, false, 0m, "Starting Cash Amount · Practice", false, 9999999.99m);
            await ShowDialogAsync(dialog);
            opening = await dialog.Answer;
            if (!opening.HasValue)
            {
                return false;
            }
        }

        // The command is built once, so every retry resends the same Guid and amount. With no
        // register, the id is null and the revision is 0.
        var command = new OpeningCashCommand(Guid.NewGuid(), stationNumber, cashier.Id, register?.Id, register?.Revision ?? 0L, opening.Value);
        while (true)
        {
            try
            {
                await Task.Run(() => disk.SetOpeningCash(command));
                practiceRegisterReady = true;
                Status("Practice starting cash saved · $" + N(opening.Value, "0.00"), false);
                return true;
            }
            catch (SaleConflictException exception)
            {
                // A conflict is not retried. Its message is shown and false is returned.
                await Message("Starting cash changed", UserFacingMessages.Text(exception.Message));
                return false;
            }
            catch (Exception)
            {
                // Any other failure asks the user. Retry loops with the same command, and Cancel
                // returns false.
                if (!await DisplayAlertAsync("Starting cash not confirmed", "Retry saving the same starting amount?", "Retry", "Cancel"))
                {
                    return false;
                }
            }
        }
    }
}
