/*
 * Drives three restaurant-mode flows: the read-only order receipt preview with optional printing,
 * the setup panel's edit events, and entry into the split workspace. Each flow first bails out
 * while another command is running or a modal is open. Most steps capture _original before
 * awaiting and compare it afterward, together with _closing, so results are dropped if the station
 * session changed or the window is shutting down. Setup edits and split entry run inside
 * RunSaleCommand, then refresh restaurant data before rebinding the panels.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using OblaRo.App;
using OblaRo.Core;
using WpfImages = System.Windows.Media.Imaging;

namespace OblaRo.Wpf;

/// <summary>Implements restaurant setup handlers, the split workspace and the pre-tender order receipt.</summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// A null guest formats the whole order, 0 formats the host's share and any other number
    /// formats that guest's share; the method silently does nothing when its guards fail.
    /// </summary>
    private void ShowRestaurantGuestReceipt(int? guest)
    {
        if (_modal || _working || !_restaurantReady || !_cart.Ready) return;
        var sale = _cart.Current;
        var assignment = sale.Header.Restaurant;
        // Only sales still Open or Tendering that carry a restaurant assignment can be previewed.
        if (assignment is null || sale.Header.Status is not ("Open" or "Tendering")) return;
        try
        {
            // The live workspace table name wins over the name stored on the assignment, so a
            // renamed table prints its current name.
            var table = _restaurantView?.Tables.FirstOrDefault(x => x.Id == assignment.TableId)?.Name ?? assignment.TableName;
            // Catalog departments come first, skipping id 0 and keeping the first name for a
            // repeated id; the configured receipt departments below only fill ids the catalog
            // lacks, because TryAdd never overwrites.
            var departments = (_restaurantCachedCatalog?.Tree.Departments ?? [])
                .Where(x => x.Id != 0).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().Name);
            foreach (var configured in _original?.Installation.ReceiptFormat.Departments ?? new Dictionary<int, string>())
            {
                _ = departments.TryAdd(configured.Key, configured.Value);
            }
            // The same grouped lines, five tax captions and department map are rebuilt for the
            // online invoice below, so the QR invoice matches the previewed text.
            var printed = RestaurantGuestReceipt.Format(sale, guest, table,
                CartDisplayOrder.Group(sale.Lines, _restaurantTracks),
                Enumerable.Range(0, 5).Select(TaxCaption).ToArray(), departments);
            // For example, guest 0 gives "Host", guest 3 gives "Guest 3" and null gives "Order".
            var who = guest is { } number ? number == 0 ? "Host" : "Guest " + number : "Order";
            Grid content = new()
            {
                Margin = new(20),
            };
            content.RowDefinitions.Add(new() { Height = GridLength.Auto });
            content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Ui.Put(content, Ui.Text("Re-Print Order · " + who, 26, true, "Ink"), 0, 0);
            TextBox document = new()
            {
                Text = printed,
                IsReadOnly = true,
                FontFamily = new("Consolas"),
                FontSize = 16D,
                Margin = new(0, 14, 0, 14),
                MinHeight = 240,
                MaxHeight = 540,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            Ui.Put(content, document, 1);
            // Placeholder until ShowEmbeddedCard returns the real close action; the Close button
            // calls through this variable, so it picks up the replacement.
            Action close = () => { };
            PosGrid actions = Ui.Grid("Auto", "Auto,*,Auto,Auto", 12, -1);
            TextBlock status = Ui.Text("Order preview · Payment is not confirmed by this document.", 13, false, "Muted");
            Ui.Put(actions, status, 0, 1);
            var devices = _stationDevices;
            bool printing = false;
            var closed = false;
            // Linked to the window lifetime and cancelled in the card's close callback, so closing
            // the card aborts an in-flight publish or print.
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Assigned after creation so the click handler can disable and re-enable its own
            // button.
            Button print = null!;
            print = Ui.Button("Print order", async () =>
            {
                // The printing flag blocks overlapping sends, and closed blocks sends after the
                // card is gone.
                if (printing | closed) return;
                if (devices is null) { status.Text = "Receipt printer is unavailable. Check Device status."; return; }
                printing = true;
                print.IsEnabled = false;
                status.Text = "Sending order to the receipt printer…";
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    // One 20-second budget covers both QR publishing and the print call.
                    timeout.CancelAfter(TimeSpan.FromSeconds(20));
                    string? url = null;
                    string? qrNotice = null;
                    // QR failures are contained here: the order still prints, with url left null
                    // and a notice appended to the status.
                    try
                    {
                        OriginalPosSession original = _original ?? throw new InvalidOperationException("Station unavailable.");
                        RestaurantOnlinePaymentProfile? profile = await RestaurantOnlinePayments.ReadAsync(original);
                        if (profile is not null)
                        {
                            RestaurantInvoiceData invoice = RestaurantGuestReceipt.OnlineInvoice(sale, guest, table,
                                CartDisplayOrder.Group(sale.Lines, _restaurantTracks),
                                Enumerable.Range(0, 5).Select(TaxCaption).ToArray(), departments);
                            url = await RestaurantOnlinePayments.PublishAsync(original, profile, invoice, timeout.Token);
                        }
                        else qrNotice = "QR configuration pending from BackOffice.";
                    }
                    catch (Exception exception)
                    {
                        PaidSaleDiagnostics.Report("Restaurant test QR", sale.Header.SaleId, assignment.CheckName,
                            "Not published", exception);
                        qrNotice = "Online test QR unavailable · Order prints without QR.";
                    }
                    // The returned message becomes the status text, extended with either the QR
                    // notice or the linked-QR confirmation.
                    var message = await devices.PrintRegisterTextAsync("Order " + assignment.CheckName + " · " + who,
                        printed, timeout.Token, false, url);
                    if (qrNotice is not null) message += " · " + qrNotice;
                    else if (url is not null) message += " · TEST QR linked to this table, check and guest.";
                    // The card may have closed while awaiting, so its controls are only touched
                    // when still open.
                    if (!closed) status.Text = message;
                }
                catch (Exception exception)
                {
                    PaidSaleDiagnostics.Report("Restaurant order copy", sale.Header.SaleId, assignment.CheckName,
                        "Unconfirmed", exception);
                    if (!closed) status.Text = "Printing was not confirmed. Check the printer before requesting another copy.";
                }
                finally
                {
                    // Reset even on failure, so another copy can be requested.
                    printing = false;
                    if (!closed) print.IsEnabled = true;
                }
            }, "green", "printer", 18);
            print.MinHeight = 48D;
            Ui.Put(actions, print, 0, 2);
            Button closeButton = Ui.Button("Close", () => close(), "slate", null, 18);
            closeButton.MinHeight = 48D;
            Ui.Put(actions, closeButton, 0, 3);
            Ui.Put(content, actions, 2);
            // Shares row 1 with the receipt text box; the QR status button swaps which of the two
            // is visible.
            StackPanel setup = new()
            {
                Margin = new(0, 15, 0, 15),
                Visibility = Visibility.Collapsed,
            };
            TextBlock sandbox = Ui.Text("TEST / SANDBOX — NO REAL CHARGES", 22, true, "Ink");
            sandbox.Foreground = System.Windows.Media.Brushes.Black;
            sandbox.TextWrapping = TextWrapping.Wrap;
            setup.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 218, 104)),
                CornerRadius = new(8),
                Padding = new(12, 8, 12, 8),
                Child = sandbox,
            });
            setup.Children.Add(Ui.Text("QR payments are configured in BackOffice > Restaurant. This station receives the approved configuration in the background. Existing active connections are retained; no connection key is entered here.", 16, false, "Muted"));
            setup.Children.Add(Ui.Text("A test approval does not close a real OblaRo check. Real payments remain disabled.", 16, true, "Ink"));
            Ui.Put(content, setup, 1);
            Button qrStatus = Ui.Button("QR status", () =>
            {
                // Toggling is ignored while a print is in progress.
                if (printing) return;
                bool show = setup.Visibility != Visibility.Visible;
                setup.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                document.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            }, "slate", null, 14);
            Ui.Put(actions, qrStatus, 0, 0);
            // The close callback marks the card closed before cancelling and disposing the linked
            // source, so running print handlers stop updating the UI.
            close = ShowEmbeddedCard(content, 900D, () =>
            {
                closed = true;
                lifetime.Cancel();
                lifetime.Dispose();
            }, true, null, null);
            closeButton.Focus();
        }
        catch (InvalidOperationException exception) { Notice(UserFacingMessages.Text(exception.Message)); }
    }
    /// <summary>
    /// Guarded by a flag so handlers are attached once however often setup mode is entered; every
    /// edit event goes through ChangeRestaurantSetup.
    /// </summary>
    private void WireRestaurantSetup()
    {
        if (_restaurantSetupWired) return;
        _restaurantSetupWired = true;
        _restaurantFloor.ChecksRequested += () => ShowRestaurantChecks(null);
        _restaurantFloor.SetupRequested += ShowRestaurantSetup;
        _restaurantSetup.TablesRequested += ShowRestaurantTables;
        _restaurantSetup.ChecksRequested += () => ShowRestaurantChecks(null);
        _restaurantSetup.CreateAreaRequested += name => ChangeRestaurantSetup(async () =>
        {
            RestaurantArea added = await _cart.CreateRestaurantAreaAsync(name);
            // A newly created area becomes the selected area for the rebind that follows.
            _restaurantArea = added.Id;
        });
        _restaurantSetup.UpdateAreaRequested += (expected, name) => ChangeRestaurantSetup(
            () => _cart.UpdateRestaurantAreaAsync(expected, name));
        _restaurantSetup.DeleteAreaRequested += expected => ChangeRestaurantSetup(
            () => _cart.DeleteRestaurantAreaAsync(expected));
        _restaurantSetup.CreateTableRequested += (area, name, seats) => ChangeRestaurantSetup(
            async () => await _cart.CreateRestaurantTableAsync(area, name, seats));
        _restaurantSetup.UpdateTableRequested += (expected, replacement) => ChangeRestaurantSetup(
            () => _cart.ChangeRestaurantTableAsync(expected, replacement));
        // Deleting a table is a change with a null replacement.
        _restaurantSetup.DeleteTableRequested += expected => ChangeRestaurantSetup(
            () => _cart.ChangeRestaurantTableAsync(expected, null));
        // The mask recorded at the last gratuity bind is passed as the expected value alongside
        // the new mask.
        _restaurantSetup.GratuityTaxesRequested += mask => ChangeRestaurantSetup(
            () => _cart.SaveRestaurantGratuityTaxesAsync(_restaurantGratuityMask, mask));
        _restaurantSetup.TextInputRequested += EditRestaurantSetupInput;
    }
    /// <summary>
    /// Shows only an informational card pointing to BackOffice; any pending transfer gesture is
    /// cleared first.
    /// </summary>
    private void ShowRestaurantSetup()
    {
        if (_working || _modal || !_restaurantReady || _restaurantLayoutEditing) return;
        ClearRestaurantTransferGesture();
        StackPanel panel = new() { Margin = new(22) };
        panel.Children.Add(Ui.Text("Restaurant setup · BackOffice", 23, true, "Ink"));
        panel.Children.Add(Ui.Text("Manage areas, tables, seats, floor design and service charge settings in BackOffice > Restaurant. Approved changes arrive in the background; this POS keeps its last valid floor and open checks.", 17, false, "Muted"));
        Action close = () => { };
        panel.Children.Add(Ui.Button("Close", () => close(), "slate", null, 17));
        close = ShowEmbeddedCard(panel, 660D, null, true, null, null);
    }
    /// <summary>
    /// Reads the gratuity policy and offers only the first five taxes with a nonzero configured
    /// rate; the result is discarded if the session changed during the read.
    /// </summary>
    private async Task BindRestaurantGratuity()
    {
        OriginalPosSession? original = _original;
        RestaurantGratuityPolicy policy = await _cart.ReadRestaurantGratuitySetupAsync();
        if (original != _original || _closing) return;
        // Kept as the expected mask for the next gratuity save.
        _restaurantGratuityMask = policy.TaxMask;
        decimal[] rates = ConfiguredRates();
        _restaurantSetup.BindGratuity(policy.Percent, policy.TaxMask,
            Enumerable.Range(0, 5).Where(i => rates[i] != 0M)
                .Select(i => new RestaurantSetupTax(i, TaxCaption(i), rates[i])).ToArray(),
            RestaurantServiceCharge.Title(policy));
    }
    /// <summary>
    /// Numeric fields prompt for a seat count from 1 to 99, others prompt for a name; the text box
    /// is updated only if a value was entered and the station is still in setup mode for the same
    /// session.
    /// </summary>
    private async void EditRestaurantSetupInput(TextBox input, bool numeric)
    {
        if (_working || _modal || _restaurantMode != "setup") return;
        OriginalPosSession? original = _original;
        await RunSaleCommand(async () =>
        {
            string? value;
            if (numeric)
            {
                // If the current text does not parse, the prompt starts from 0.
                _ = decimal.TryParse(input.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var current);
                decimal? seat = await ReadNumber("Seats", PosNumericMode.Quantity, "", current, 1M, false, 99M, false, false);
                // A fractional entry such as 2.5 is rejected with a notice, while 4 is written
                // back as "4".
                if (seat is { } whole && whole != decimal.Truncate(whole))
                {
                    Notice("Seats must be a whole number from 1 to 99.");
                    return;
                }
                value = seat?.ToString("0", CultureInfo.InvariantCulture);
            }
            else value = await ReadRestaurantCheckName(input.Text, "Name", "name", false);
            if (value is not null && !_closing && original == _original && _restaurantMode == "setup") input.Text = value;
        }, true, false);
    }
    /// <summary>
    /// Skipped when no workspace view is loaded or the cart is not ready.
    /// </summary>
    private void BindRestaurantSetup()
    {
        RestaurantWorkspaceView? view = _restaurantView;
        if (view is not null && _cart.Ready)
            _restaurantSetup.Bind(view.Areas, view.Tables, view.Checks, _cart.Current, _restaurantArea);
    }
    /// <summary>
    /// Busy state is set before and cleared in finally, even if the change throws; inside the
    /// command the order is confirm, recheck the session, apply, refresh, then rebind the setup
    /// panel and gratuity.
    /// </summary>
    private async void ChangeRestaurantSetup(Func<Task> change, string? confirmation = null)
    {
        if (_working || _modal || !_restaurantReady || _restaurantMode != "setup") return;
        var original = _original;
        _restaurantSetup.SetBusy(true);
        try
        {
            await RunSaleCommand(async () =>
            {
                // A confirmation text, when given, must be accepted with Delete or nothing
                // changes.
                if (confirmation is not null && !await ConfirmInMain("Restaurant setup", confirmation, "Delete"))
                    return;
                if (original != _original || _closing) return;
                await change();
                await RefreshRestaurantData(false);
                if (original == _original && !_closing)
                {
                    BindRestaurantSetup();
                    await BindRestaurantGratuity();
                }
            }, true, false);
        }
        finally { _restaurantSetup.SetBusy(false); }
    }
    /// <summary>
    /// Bumping the generation and cancelling the metadata token source lets split work from an
    /// earlier entry recognise that it is stale.
    /// </summary>
    private void AdvanceRestaurantSplitGeneration()
    {
        _restaurantSplitGeneration++;
        CancellationTokenSource? old = _restaurantSplitMetadata;
        _restaurantSplitMetadata = null;
        CancelAndDisposeOwned(ref old);
    }

    /// <summary>Cancels and disposes a token source this window owns, and clears the reference.</summary>
    private static void CancelAndDisposeOwned(ref CancellationTokenSource? owned)
    {
        // The field is cleared before cancelling, so nothing reads a source that is being torn
        // down; an already disposed source is ignored on Cancel.
        var source = owned;
        owned = null;
        if (source is null) return;
        try { source.Cancel(); }
        catch (ObjectDisposedException) { }
        source.Dispose();
    }
    /// <summary>
    /// Attached once; Cancel exits the split discarding the draft flag (true) and Done exits with
    /// false.
    /// </summary>
    private void WireRestaurantSplit()
    {
        if (_restaurantSplitWired) return;
        _restaurantSplitWired = true;
        _restaurantSplit.CancelRequested += () => ExitRestaurantSplit(true);
        _restaurantSplit.DoneRequested += () => ExitRestaurantSplit(false);
        _restaurantSplit.CheckItemsRequested += ReadRestaurantSplitCheck;
        _restaurantSplit.RenameCheckRequested += RenameRestaurantSplitCheck;
        _restaurantSplit.CreateRequested += CreateRestaurantSplitCheck;
        _restaurantSplit.MoveRequested += MoveRestaurantSplitItems;
        _restaurantSplit.NameInputRequested += EditRestaurantSplitName;
        _restaurantSplit.SelectionChanged += selection =>
        {
            // Selections inside another check do not drive the main cart; otherwise the guest
            // becomes current and the matching cart line is selected, or the selection is cleared.
            if (selection?.Check is not null) return;
            if (selection?.Guest is { } guest) _restaurantGuest = guest;
            if (selection?.LineId is { } select)
                _cartGrid.SelectedItem = _cart.Lines.FirstOrDefault(x => x.Calculated.LineId == select);
            else _cartGrid.SelectedItem = null;
        };
        // Ignored while busy or modal; otherwise the added guest becomes current and the cart view
        // is refreshed.
        _restaurantSplit.CurrentGuestAdded += guest =>
        {
            if (_working || _modal || !_cart.Ready) return;
            _restaurantGuest = guest;
            RefreshRestaurantCart();
        };
    }
    /// <summary>
    /// Any drag or transfer gesture is dropped before entering; inside the command the sale must be
    /// editable and data is refreshed before the mode switches.
    /// </summary>
    private async void ShowRestaurantSplit()
    {
        if (_working || _modal || !_restaurantReady || !_cart.Ready) return;
        WireRestaurantSplit();
        _restaurantDrag.Cancel();
        _restaurantTransfer = null;
        if (_restaurantScene is not null) _restaurantScene.Cart.ActiveTransferGuest = null;
        OriginalPosSession? original = _original;
        await RunSaleCommand(async () =>
        {
            _cart.RequireEditable();
            await RefreshRestaurantData(false);
            if (original != _original || _closing) return;
            _restaurantMode = "split";
            // Advancing the generation before clearing the draft cancels metadata work left from a
            // previous split session.
            AdvanceRestaurantSplitGeneration();
            _restaurantSplit.ClearDraft();
            BindRestaurantSplit();
            _restaurantScene.ShowFull(_restaurantSplit);
        }, true, false);
    }
    /// <summary>
    /// Previews whose order is no longer among the view's checks are pruned before binding, so the
    /// split panel never shows a removed check.
    /// </summary>
    private void BindRestaurantSplit()
    {
        RestaurantWorkspaceView? view = _restaurantView;
        if (view is null || !_cart.Ready) return;
        foreach (KeyValuePair<Guid, (NamedOrderLink Order, SaleSnapshot Sale, IReadOnlyDictionary<int, PosModifierCatalog> Catalogs)> preview in _restaurantSplitPreviews.ToArray())
        {
            if (!view.Checks.Any(x => x.Order == preview.Value.Order))
                _ = _restaurantSplitPreviews.Remove(preview.Key);
        }
        _restaurantSplit.ModifierCatalogs = new Dictionary<int, PosModifierCatalog>(_restaurantTracks);
        _restaurantSplit.SavedModifierCatalogs = _restaurantSplitPreviews.ToDictionary(
            x => x.Key, x => x.Value.Item3);
        // The view is bound with its Sale replaced by the cart's current sale, along with the
        // saved sale snapshots keyed by preview id.
        _restaurantSplit.Bind(view with { Sale = _cart.Current }, _restaurantGuest,
            _restaurantSplitPreviews.ToDictionary(x => x.Key, x => x.Value.Item2));
    }
}
