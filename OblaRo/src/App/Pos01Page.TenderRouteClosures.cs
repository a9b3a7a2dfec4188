/*
 * Helpers that drive and verify the POS page's tender dialogs, plus two page handlers: the idle
 * tick and the department cash movement. WaitUntil polls a condition while watching the route's
 * task, and on timeout reports the page's state. TenderReuseCheck snapshots the in-memory sale,
 * the persisted SQLite sale and the register, then opens a tender route. It cancels the dialog,
 * waits for Main to recover its input, and compares everything against the snapshot. The small
 * route classes bind a TenderKind so a page method can be passed as the parameterless open
 * delegate.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using OblaRo.Core;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class aof
    {
        /// <summary>
        /// Polls ready every 25 ms. If work completes first, it is awaited so its own exception
        /// surfaces; a successful completion still throws because the dialog never mounted. Passing
        /// null for work disables that early exit. After 10 seconds a TimeoutException carries a
        /// snapshot of the page's input state.
        /// </summary>
        public async System.Threading.Tasks.Task WaitUntil(System.Func<bool> ready, string phase, System.Threading.Tasks.Task? work)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!ready())
            {
                if (work is not null && work.IsCompleted)
                {
                    await work;
                    throw new System.InvalidOperationException("Tender route ended before mounting: " + phase);
                }
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    // Asks the WinUI FocusManager which native element holds focus, when the page
                    // has a platform view with a XamlRoot; otherwise the value stays null.
                    object? nativeFocus = ((VisualElement?)this.page)?.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement root && root.XamlRoot is not null
                        ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root.XamlRoot)
                        : null;
                    throw new TimeoutException("Tender reuse " + phase + "; editing=" + this.page?.editing + "; modal=" + this.page?.IsModalOpen + "; scene=" + this.page?.IsWorkingSceneEnabled +
                        "; scale=" + this.page?.scaleInputEnabled + "; timer=" + this.page?.weightTimer?.IsRunning + "; focused=" + this.page?.codeEntry?.IsFocused + "; active=" + this.page?.active + "; owner=" + (this.lbm.owner.Page == this.page) + "; nativeFocus=" + nativeFocus?.GetType().Name + "; activation=" + this.latestWindowActivation);
                }
                await System.Threading.Tasks.Task.Delay(25);
            }
        }
    }

    /// <summary>
    /// Shared state for one series of tender checks. The null! fields must be assigned before
    /// CheckTenderAsync runs.
    /// </summary>
    private sealed class TenderReuseCheck
    {
        public decimal fee;
        public Guid firstLine;
        public OblaRo.Storage.SqliteSaleStore disk = null!;
        public OblaRo.Connection.FirebirdSaleGateway gateway = null!;
        public OblaRo.Core.TaxRates taxes = null!;
        public string tag = null!;
        public OblaRo.Core.CartSession session = null!;
        public aof scope = null!;

        public bool IsFirstLine(OblaRo.Core.DetailLine line)
        {
            return line.LineId == firstLine;
        }

        public string PersistedSale()
        {
            // The reloaded sale is serialized to JSON so the before and after states compare by
            // content rather than by reference.
            return System.Text.Json.JsonSerializer.Serialize<OblaRo.Core.SaleSnapshot>(disk.LoadCommercialSale(gateway.TargetId, 1, 1, taxes));
        }

        public async System.Threading.Tasks.Task CheckTenderAsync(string name, string route, OblaRo.Core.TenderKind kind, decimal expectedDue, System.Func<System.Threading.Tasks.Task> open)
        {
            await this.scope.lbm.lbl(tag + "/" + name);
            Grid beforeRoot = this.scope.page.root;
            // beforeSale is later compared by reference, so replacing session.Current with an
            // equal snapshot still counts as a change.
            SaleSnapshot beforeSale = session.Current;
            string beforePersisted = PersistedSale();
            CommercialRegister beforeRegister = disk.ReadCommercialRegister();
            Stopwatch elapsed = Stopwatch.StartNew();
            // Not awaited: the returned task stays pending while the dialog is open. It is handed
            // to WaitUntil so a route that finishes without showing a dialog fails at once.
            System.Threading.Tasks.Task showing = open();
            await this.scope.WaitUntil(() => this.scope.page.ActiveDialog is PosModalView shown && shown.IsLoaded, name + " opening", showing);
            PosModalView dialog = this.scope.page.ActiveDialog!;
            // Unknown route strings yield false, so the check fails rather than accepting any
            // dialog.
            bool expectedDialog = route switch
            {
                "CommercialTender" => dialog is PaymentEntryDialog,
                "IntegratedJalreraTender" => dialog is JalreraPaymentDialog,
                "EwicTender.PendingReview" => dialog is EwicPaymentDialog,
                _ => false
            };
            this.scope.lbu(expectedDialog, "Real route opens its expected tender dialog " + tag + "/" + name);
            await this.scope.lcd();
            // The open time covers dialog loading and the lcd call, not just the open() call.
            double openMilliseconds = elapsed.Elapsed.TotalMilliseconds;
            this.scope.lbu(ReferenceEquals(beforeRoot, this.scope.page.root), "Opening tender preserves mounted Main " + tag + "/" + name);
            this.scope.lbu(this.scope.page.IsModalOpen && !this.scope.page.IsWorkingSceneEnabled && !this.scope.page.scaleInputEnabled && !this.scope.page.weightTimer.IsRunning,
                "Tender exclusively owns input and suspends scale " + tag + "/" + name);
            // SingleOrDefault throws if the tree holds more than one CashPanelLayout. When there
            // is none, the legacy PaymentDialogLayout supplies Due and Cancel below.
            CashPanelLayout? cash = Pos01Page.TenderReuseTree(dialog).OfType<CashPanelLayout>().SingleOrDefault();
            this.scope.lbu(dialog.UsesTenderPanel && cash is not null, "Real tender route uses the integrated panel " + tag + "/" + name);
            PaymentDialogLayout? legacy = Pos01Page.TenderReuseTree(dialog).OfType<PaymentDialogLayout>().SingleOrDefault();
            string dueText = cash?.Due.Text ?? legacy!.Due.Text;
            // Formatting uses the invariant culture and an ordinal suffix match. For example, an
            // expectedDue of 12.5 requires the text to end in "$12.50", whatever the locale.
            this.scope.lbu(dueText.EndsWith("$" + expectedDue.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.Ordinal),
                "Tender displays the correct fee and benefit balance " + tag + "/" + name);
            OblaRo.App.PosButton cancel = cash?.Cancel ?? legacy!.Cancel;
            elapsed.Restart();
            ((IButtonController)Pos01Page.TenderReuseTree(cancel).OfType<Button>().Single()).SendClicked();
            // The route's task must finish within 10 seconds of the cancel, or a TimeoutException
            // ends the check.
            await showing.WaitAsync(TimeSpan.FromSeconds(10));
            // Recovery means Main again owns input: no edit, no modal, scene and scale enabled,
            // weight timer running and the code entry focused. No work task is passed because
            // showing has already completed.
            await this.scope.WaitUntil(
                () => !this.scope.page.editing && !this.scope.page.IsModalOpen && this.scope.page.IsWorkingSceneEnabled && this.scope.page.scaleInputEnabled &&
                    this.scope.page.weightTimer.IsRunning && (this.scope.page.codeEntry?.IsFocused ?? false),
                name + " automatic Main recovery",
                null);
            double cancelMilliseconds = elapsed.Elapsed.TotalMilliseconds;
            // A cancelled dialog answers null for a payment entry and false for JALRERA or eWIC. Any
            // other dialog type counts as not closed.
            bool closed = dialog switch
            {
                PaymentEntryDialog game => !(await game.Answer).HasValue,
                JalreraPaymentDialog jalrera => !await jalrera.Answer,
                EwicPaymentDialog ewic => !await ewic.Answer,
                _ => false
            };
            this.scope.lbu(closed && ReferenceEquals(beforeRoot, this.scope.page.root), "Cancelling tender preserves mounted Main " + tag + "/" + name);
            // A null receipt for the sale id shows the cancel did not write one.
            this.scope.lbu(ReferenceEquals(beforeSale, session.Current) && beforePersisted == PersistedSale() && beforeRegister == disk.ReadCommercialRegister() &&
                disk.ReadCommercialReceipt(session.Current.Header.SaleId) is null,
                "Cancelled real tender preserves memory and SQLite sale and register " + tag + "/" + name);
            // The open and cancel timings are kept apart because the stopwatch was restarted just
            // before the cancel click. Commercial is true for every kind except EwicCash.
            this.scope.cases.Add(new
            {
                Fee = fee,
                Name = name,
                Route = route,
                Kind = kind.ToString(),
                Lines = session.Current.Lines.Count,
                ExpectedDue = expectedDue,
                DueText = dueText,
                OpenMilliseconds = openMilliseconds,
                CancelMilliseconds = cancelMilliseconds,
                Opened = true,
                PreservedOnOpen = true,
                OwnedInput = true,
                PreservedOnCancel = true,
                Recovered = true,
                Commercial = kind != OblaRo.Core.TenderKind.EwicCash
            });
        }
    }

    /// <summary>
    /// Captures kind so either Jalrera page method can be passed as a Func&lt;Task&gt; without
    /// arguments.
    /// </summary>
    private sealed class JalreraTenderRoute
    {
        public OblaRo.Core.TenderKind kind;
        public TenderReuseCheck check = null!;

        public System.Threading.Tasks.Task OpenJalreraTender()
        {
            return this.check.scope.page.JalreraTender(this.kind);
        }
        public System.Threading.Tasks.Task OpenIntegratedJalreraTender()
        {
            return this.check.scope.page.IntegratedJalreraTender(this.kind);
        }
    }

    private sealed class CommercialTenderRoute
    {
        public OblaRo.Core.TenderKind kind;
        public TenderReuseCheck check = null!;

        public System.Threading.Tasks.Task OpenCommercialTender()
        {
            // The fourth argument is 0 only for Ewic and null otherwise. The fifth is true only
            // for Cash.
            return this.check.scope.page.CommercialTender(this.kind, null, false, this.kind == OblaRo.Core.TenderKind.Ewic ? 0 : null,
                this.kind == OblaRo.Core.TenderKind.Cash, true);
        }
    }

    private sealed class IntegratedTenderRoute
    {
        public OblaRo.Core.TenderKind kind;
        public TenderReuseCheck check = null!;

        public System.Threading.Tasks.Task OpenIntegratedJalreraTender()
        {
            return this.check.scope.page.IntegratedJalreraTender(this.kind);
        }
    }

    private sealed class JalreraAttemptMatch
    {
        public OblaRo.Core.JalreraPaymentOperation attempt = null!;

        /// <summary>
        /// Matches by Id, so a different operation instance with the same Id counts as the same
        /// attempt.
        /// </summary>
        public bool Matches(OblaRo.Core.JalreraPaymentOperation x)
        {
            return x.Id == this.attempt.Id;
        }
    }

    /// <summary>
    /// Runs on every idle tick. The station health and the clock refresh whenever the page is
    /// active, even when automatic logout is off.
    /// </summary>
    private async void OnIdleTick(object? sender, EventArgs e)
    {
        if (!this.active)
            return;
        this.RefreshStationHealth();
        string now = DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
        // The label is reassigned only when the formatted text differs, so unchanged seconds cause
        // no redraw.
        if (this.clockLabel is not null && this.clockLabel.Text != now)
            this.clockLabel.Text = now;
        // Automatic logout is skipped in kiosk mode and while a logout is already running. It is
        // also skipped when there is no installation or when LogoutSeconds is null, zero or
        // negative.
        if (this.Kiosk || this.inactivityLogout || this.posInstallation?.LogoutSeconds is not > 0)
            return;
        // Logout only counts while the register is truly idle: an open, empty sale with nothing
        // received, no dialog or edit, no pending writes and no unresolved station operation. Any
        // other state restarts the idle clock, so the timeout is measured from when idleness
        // began.
        if (!(!this.editing && !this.loading && !this.loadingProductList && !this.processingSerialCodes && !this.IsModalOpen
            && this.pendingWrites == 0 && !this.unresolvedStationOperation && this.scans.CurrentCount != 0
            && this.session is not null && this.session.Current.Header.Status == "Open" && this.lines.Count == 0
            && !(this.session.Current.Header.Tenders?.Received > 0)))
        {
            this.RecordActivity();
            return;
        }
        // With LogoutSeconds 300, an idle time of exactly 300 s still returns; anything past it
        // logs off.
        if (Stopwatch.GetElapsedTime(this.lastActivity).TotalSeconds <= this.posInstallation!.LogoutSeconds)
            return;
        // Set before the await so ticks arriving during LogOffAsync return early at the check
        // above. The finally block clears the flag and restarts the idle clock even if logoff
        // throws.
        this.inactivityLogout = true;
        try
        {
            await this.LogOffAsync();
        }
        finally
        {
            this.inactivityLogout = false;
            this.RecordActivity();
        }
    }

    private async Task DepartmentCashMovement(OblaRo.Core.PosProduct product, OblaRo.Core.DepartmentCashDirection direction)
    {
        // The movement is filled before the guards; when a guard returns, it is simply dropped.
        ade movement = new();
        movement.product = product;
        movement.direction = direction;
        movement.jpv = this;
        // With no session, or while another edit is in progress, the call returns without a
        // message.
        if (this.session is null || this.editing)
            return;
        OblaRo.Core.SaleHeader header = this.session.Current.Header;
        if (this.refundNext)
        {
            this.Status("Turn off Refund Next Item before entering a cash movement.", false);
            return;
        }
        // Only a plain sale, transaction type 1 with no eWIC flag and no order of either kind,
        // accepts a movement.
        if (header.TransactionType != 1 || header.EwicSale != 0 || header.Order is not null || header.LegacyOrder is not null)
        {
            this.Status("Finish the return, WIC sale or saved order before entering a cash movement.", false);
            return;
        }
        // Cash tenders already entered are allowed. A null Tenders is treated as having no other
        // payments.
        if (header.Tenders?.Active.Any(x => x.Kind != OblaRo.Core.TenderKind.Cash) ?? false)
        {
            this.Status("Remove other entered payments before adding a cash movement.", false);
            return;
        }
        // Clears the pending quantity, the typed buffer and refund mode so the dialog starts from
        // a clean input.
        this.pendingQuantity = 0m;
        this.buffer = "";
        this.refundNext = false;
        this.UpdateInput();
        // editing blocks re-entry and keeps OnIdleTick from logging off during the dialog. The
        // finally block always resets it and returns focus to the code entry.
        this.editing = true;
        decimal? value;
        try
        {
            // Amount entry starting at 0, with a 0.01 step and a ceiling of 999999.99.
            NumericEntryDialog entry = new(product.Name + " · Department " + product.Department, 0m, OblaRo.Core.PosNumericMode.Amount, false, 0.01m,
                OblaRo.Core.DepartmentCash.Caption(direction), false, 999999.99m, null, false);
            await this.ShowDialogAsync(entry);
            value = await entry.Answer;
        }
        finally
        {
            this.editing = false;
            this.FocusCode();
        }
        // A null answer means the dialog was cancelled, and nothing is written.
        if (!value.HasValue)
            return;
        movement.value = value.GetValueOrDefault();
        // Availability is checked only after the amount is entered; an unavailable product
        // discards the entry.
        if (!await this.CatalogProductAvailable(product.Id))
            return;
        await this.Write(movement.jpw, true);
    }
}
