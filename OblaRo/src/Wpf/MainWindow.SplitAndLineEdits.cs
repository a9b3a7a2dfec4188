/*
 * Runs the restaurant split workflow, guest and Quick Sale moves between tables, Sale/Return
 * switching and the per-line edits of the main window's sale. Most actions bail out while
 * `_working` or `_modal` is set, capture `_original` and the sale's id and revision, and send the
 * change through `RunSaleCommand`. After each awaited step they compare `_original` again, so
 * results are dropped if the session was replaced meanwhile. Split check previews are tied to
 * `_restaurantSplitGeneration`, and advancing it makes reads still in flight discard their
 * results. Each prompt is an embedded card that completes a `TaskCompletionSource` once, and
 * closing the card gives the cancel answer.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using OblaRo.Core;
using OblaRo.Remote;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Windows.Graphics.Printing;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Leaves split mode. With cancel, it drops the local draft and sends nothing to the sale.
    /// Otherwise it finishes the split through the cart, using the sale id and revision read before
    /// the command. It resets the view only if the command reports success, the session is
    /// unchanged and the window is not closing.
    /// </summary>
    private async void ExitRestaurantSplit(bool cancel)
    {
        if (_working || _modal) return;
        if (cancel)
        {
            _restaurantSplit.ClearDraft();
            _cartGrid.SelectedItem = null;
            // Advancing the generation before leaving makes any pending `ReadRestaurantSplitCheck`
            // skip storing its preview, because each read compares the generation it captured.
            AdvanceRestaurantSplitGeneration();
            _restaurantMode = "order";
            ShowRestaurantMain();
            return;
        }
        if (!_cart.Ready || !_restaurantReady) return;
        var original = _original;
        var before = _cart.Current;
        // The reset below runs only when the command returned true and the session is still the
        // one captured above.
        if (!await RunSaleCommand(async () =>
        {
            await _cart.FinishRestaurantSplitAsync(before.Header.SaleId, before.Header.Revision);
            // Skips the refresh when the session was replaced or the window started closing during
            // the finish call.
            if (original != _original || _closing) return;
            await RefreshRestaurantData(false);
        }, false)
            || original != _original || _closing) return;
        _restaurantSplit.ClearDraft();
        _cartGrid.SelectedItem = null;
        AdvanceRestaurantSplitGeneration();
        _restaurantMode = "order";
        ShowRestaurantMain();
    }

    /// <summary>
    /// The generation is advanced first. A read that completes afterwards then neither stores a
    /// preview nor touches the cleared in-flight set.
    /// </summary>
    private void ClearRestaurantSplitSession()
    {
        AdvanceRestaurantSplitGeneration();
        _restaurantSplitPreviews.Clear();
        _restaurantSplitReads.Clear();
        _restaurantSplit.ClearDraft();
    }

    /// <summary>
    /// Loads a saved check for preview in the split view, at most once per order. It is skipped
    /// when a preview exists or a read is already marked in `_restaurantSplitReads`, where `Add`
    /// returns false for the same `(order, 0)` tuple. The result is kept only if the session,
    /// generation and split mode all match at completion.
    /// </summary>
    private async void ReadRestaurantSplitCheck(NamedOrderLink order)
    {
        if (_restaurantSplitPreviews.ContainsKey(order.Id) || !_restaurantSplitReads.Add((order, 0))) return;
        var original = _original;
        var generation = _restaurantSplitGeneration;
        var failed = "";
        try
        {
            var sale = await _cart.ReadRestaurantCheckAsync(order);
            var modifiers = await ReadRestaurantCheckCatalogs(original!, sale);
            // Drops the loaded check if the session changed, the split view was rebuilt or the
            // user left split mode during the reads.
            if (original != _original || generation != _restaurantSplitGeneration || _restaurantMode != "split") return;
            _restaurantSplitPreviews[order.Id] = (order, sale, modifiers);
            BindRestaurantSplit();
        }
        catch (Exception error)
        {
            // The message is held and shown after the finally block, and only if the same split
            // session is still on screen.
            failed = "Could not read " + order.Name + ": " + error.Message;
        }
        finally
        {
            // The in-flight marker is removed only when the read still belongs to the current
            // session and generation.
            if (original == _original && generation == _restaurantSplitGeneration)
                _restaurantSplitReads.Remove((order, 0));
        }
        if (failed.Length > 0 && original == _original && generation == _restaurantSplitGeneration && _restaurantMode == "split")
            Notice(failed);
    }

    /// <summary>
    /// Modifier catalogs of the products on a saved check that carry modifier lines, taken from
    /// the restaurant cache where present and read from the catalog otherwise; products whose
    /// catalog cannot be read within 12 seconds are left out.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, PosModifierCatalog>> ReadRestaurantCheckCatalogs(
        OriginalPosSession original, SaleSnapshot sale)
    {
        // The roots are the `ModifierRootId` of every modifier line, meaning a line with a
        // non-empty parent. The products are top-level lines whose `LineId` is one of those roots
        // and whose `Id` is positive. Example: product line L1 with `Id` 42 and a modifier line
        // rooted at L1 give {42}, while a product with no modifiers is not included.
        var roots = sale.Lines.Where(x => x.ModifierParentId != Guid.Empty).Select(x => x.ModifierRootId).ToHashSet();
        var products = sale.Lines.Where(x => x.ModifierParentId == Guid.Empty && roots.Contains(x.LineId) && x.Id > 0)
            .Select(x => x.Id).ToHashSet();
        var catalogs = new Dictionary<int, PosModifierCatalog>();
        // A single 12-second budget, linked to the window lifetime, covers all products together
        // rather than each one.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        foreach (var id in products)
        {
            // A catalog found in `_restaurantTracks` is used as is, with no read.
            if (_restaurantTracks.TryGetValue(id, out var cached)) { catalogs[id] = cached; continue; }
            try
            {
                // `Task.Run` keeps the load off the UI thread. `WaitAsync` stops waiting at the
                // timeout even if the load itself does not observe the token.
                var catalog = await Task.Run(() => original.Catalog.LoadModifiersAsync(id, timeout.Token), timeout.Token)
                    .WaitAsync(timeout.Token);
                // A returned catalog is kept only if its `ProductId` matches the requested
                // product.
                if (catalog.ProductId == id) catalogs[id] = catalog;
            }
            catch (Exception) when (!_lifetime.IsCancellationRequested)
            {
                if (timeout.IsCancellationRequested) break;
            }
        }
        return catalogs;
    }

    /// <summary>
    /// Creates an empty check at the table against the sale id and revision captured before the
    /// command. After the refresh it rebuilds the split view, clears the name field, returns to the
    /// first step and starts a preview read of the new check.
    /// </summary>
    private async void CreateRestaurantSplitCheck(RestaurantTable table, string name)
    {
        if (_working || _modal || _restaurantMode != "split" || !_restaurantReady) return;
        var original = _original;
        var before = _cart.Current;
        await RunSaleCommand(async () =>
        {
            var created = await _cart.CreateRestaurantCheckAsync(
                table, name, before.Header.SaleId, before.Header.Revision);
            if (original != _original) return;
            await RefreshRestaurantData(false);
            if (original != _original) return;
            // The generation is advanced before rebinding, so a preview read started for the old
            // view is discarded. The read of the new check below then runs under the new
            // generation.
            AdvanceRestaurantSplitGeneration();
            BindRestaurantSplit();
            _restaurantSplit.SetName("");
            _restaurantSplit.ReturnToFirst();
            ReadRestaurantSplitCheck(created.Order);
            Notice("Empty check opened. Move a product or Guest into it.");
        }, false);
    }

    /// <summary>
    /// Opens a saved check as the current sale. The guest selection is recomputed against the newly
    /// opened sale before the data refresh.
    /// </summary>
    private async void OpenRestaurantSplitCheck(NamedOrderLink order)
    {
        if (_working || _modal || _restaurantMode != "split" || !_restaurantReady) return;
        var original = _original;
        var before = _cart.Current;
        await RunSaleCommand(async () =>
        {
            await _cart.OpenRestaurantSplitCheckAsync(
                order, before.Header.SaleId, before.Header.Revision);
            if (original != _original) return;
            // Re-derives the selected guest from the newly opened sale, so the prior selection is
            // carried over only as `ForEntry` allows.
            _restaurantGuest = RestaurantGuestSelection.ForEntry(_cart.Current, _restaurantGuest);
            await RefreshRestaurantData(false);
            if (original != _original) return;
            AdvanceRestaurantSplitGeneration();
            BindRestaurantSplit();
            _restaurantSplit.ReturnToFirst();
            Notice("Saved check opened.");
        }, false);
    }

    /// <summary>
    /// The sale id and revision come from the caller rather than `_cart.Current`. The transfer is
    /// therefore made against the state the caller's selection was built from.
    /// </summary>
    private async void MoveRestaurantSplitItems(
        RestaurantSplitSelection selection, RestaurantSplitDestination destination,
        Guid saleId, long revision, bool returnToFirst)
    {
        if (_working || _modal || _restaurantMode != "split" || !_restaurantReady) return;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            await _cart.TransferRestaurantItemsAsync(
                selection, destination, saleId, revision);
            if (original != _original) return;
            // When items move within the current check to a guest, that guest becomes the selected
            // one.
            if (destination.Current && destination.Guest is { } moved)
                _restaurantGuest = moved;
            await RefreshRestaurantData(false);
            if (original != _original) return;
            AdvanceRestaurantSplitGeneration();
            BindRestaurantSplit();
            if (returnToFirst) _restaurantSplit.ReturnToFirst();
            Notice("Products and modifiers moved together.");
        }, false);
    }

    /// <summary>
    /// Only renames the draft of the check being created, and nothing is saved to the sale. The
    /// name is applied only if the split view was not rebuilt and split mode is still active when
    /// the prompt returns.
    /// </summary>
    private async void EditRestaurantSplitName(string current)
    {
        if (_working || _modal || _restaurantMode != "split") return;
        var generation = _restaurantSplitGeneration;
        await RunSaleCommand(async () =>
        {
            var name = await ReadRestaurantCheckName(
                current, "Check name", "check", false);
            if (name is not null && generation == _restaurantSplitGeneration
                && _restaurantMode == "split")
                _restaurantSplit.SetName(name);
        }, true);
    }

    /// <summary>
    /// Renames a saved check. After the prompt, the check is looked up again in the current
    /// restaurant view by order. If it is gone, the command fails with a conflict, and the id and
    /// revision sent are those read after the prompt.
    /// </summary>
    private async void RenameRestaurantSplitCheck(NamedOrderLink order)
    {
        if (_working || _modal || _restaurantMode != "split") return;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            var name = await ReadRestaurantCheckName(order.Name, "Check name", "check");
            if (name is null || original != _original) return;
            var check = _restaurantView?.Checks.FirstOrDefault(x => x.Order == order)
                ?? throw new SaleConflictException("The check changed. Select it again.");
            await _cart.RenameRestaurantCheckAsync(check, name, _cart.Current.Header.SaleId, _cart.Current.Header.Revision);
            await RefreshRestaurantData(false);
            if (original != _original) return;
            AdvanceRestaurantSplitGeneration();
            BindRestaurantSplit();
        }, false);
    }

    /// <summary>
    /// Pressing the guest whose transfer is already active cancels it. Otherwise it requires a
    /// saved check and at least one line of that guest with `Borrador` 0 that was not removed by an
    /// edit, and returns silently without such a line. It records sale id, revision and guest and
    /// shows the tables, and `TryRestaurantTransferToTable` completes the move when a table is
    /// picked.
    /// </summary>
    private void BeginRestaurantGuestTransfer(int guest)
    {
        if (_working || _modal || !_restaurantReady || !_cart.Ready) return;
        // With no scene this comparison is null against an int, which is false, so a new transfer
        // is started.
        if (_restaurantScene?.Cart.ActiveTransferGuest == guest)
        {
            _restaurantDrag.Cancel();
            _restaurantTransfer = null;
            _restaurantScene.Cart.ActiveTransferGuest = null;
            Notice("Transfer canceled.");
            return;
        }
        var current = _cart.Current;
        if (current.Header.Order is null)
        {
            Notice("Use Hold to save this check before transferring a Guest.");
            return;
        }
        if (!current.Lines.Any(x => x.RestaurantGuest == guest && x.Borrador == 0 && !x.ModifierRemovedByEdit)) return;
        _restaurantTransfer = (current.Header.SaleId, current.Header.Revision, guest);
        if (_restaurantScene is not null)
            _restaurantScene.Cart.ActiveTransferGuest = guest;
        ShowRestaurantTables();
        Notice("Choose the destination table for " + RestaurantGuestLabel(guest) + ". You will confirm before moving items.");
    }
    /// <summary>
    /// Returns false when no transfer is pending, leaving the table tap to its normal handling.
    /// Otherwise the pending transfer is consumed before any check, so it runs at most once, and
    /// true is returned even when it is refused.
    /// </summary>
    private bool TryRestaurantTransferToTable(RestaurantTable destination)
    {
        if (_restaurantTransfer is not { } transfer) return false;
        _restaurantTransfer = null;
        if (_restaurantScene is not null)
            _restaurantScene.Cart.ActiveTransferGuest = null;
        var (saleId, revision, guest) = transfer;
        // Refuses when the sale moved on after Transfer was pressed. For example, a transfer
        // recorded at revision 7 is refused once the sale is at revision 8.
        if (_cart.Current.Header.SaleId != saleId || _cart.Current.Header.Revision != revision)
        {
            Notice("The check changed. Select Transfer again.");
            return true;
        }
        TransferRestaurantToTable(destination, guest, null);
        return true;
    }

    /// <summary>
    /// Moves the whole current sale (no guest) to the tapped table when the sale has a saved order
    /// or any line and sits on the "Quick Sale" table. The destination must not be Quick Sale
    /// itself. Both names are trimmed and compared case-insensitively, and the current table name
    /// comes from the view by id, else from the stored assignment.
    /// </summary>
    private bool TryRestaurantQuickSaleToTable(RestaurantTable table, NamedOrderLink? chosen = null)
    {
        if (!_cart.Ready || _restaurantView is null) return false;
        if (_cart.Current.Header.Order is null && _cart.Current.Lines.Count == 0) return false;
        var assignment = _cart.Current.Header.Restaurant;
        var currentName = _restaurantView.Tables.FirstOrDefault(x => x.Id == assignment?.TableId)?.Name ?? assignment?.TableName;
        if (!string.Equals(currentName?.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase)
            || string.Equals(table.Name.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase)) return false;
        TransferRestaurantToTable(table, null, chosen);
        return true;
    }

    /// <summary>
    /// Shows one button per choice and returns the chosen value, or null when cancelled. `close`
    /// starts as a no-op and the lambdas read the variable at click time, so they call the real
    /// close returned by `ShowEmbeddedCard`. `TrySetResult` keeps the first answer.
    /// </summary>
    private Task<int?> ChooseRestaurantTransferValue(string title, IReadOnlyList<(int Value, string Label)> choices)
    {
        var answer = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(Ui.Text(title, 24, true));
        Action close = () => { };
        foreach (var choice in choices)
        {
            var button = Ui.Button(choice.Label, () => { answer.TrySetResult(choice.Value); close(); }, "slate");
            button.MinHeight = 48; button.Margin = new Thickness(0, 8, 0, 0); body.Children.Add(button);
        }
        // Cancel only closes the card. Its null result comes from the callback passed to
        // `ShowEmbeddedCard`.
        var cancel = Ui.Button("Cancel", () => { close(); }, "red");
        cancel.MinHeight = 48; cancel.Margin = new Thickness(0, 12, 0, 0); body.Children.Add(cancel);
        close = ShowEmbeddedCard(body, 480, () => answer.TrySetResult(null)); cancel.Focus();
        return answer.Task;
    }

    /// <summary>
    /// Guest 0 is the host, and for example guest 3 becomes "Guest 3".
    /// </summary>
    private static string RestaurantGuestLabel(int guest) => guest != 0 ? "Guest " + guest.ToString() : "Host";

    private void ToggleReturnSale() => StartReturnSale();

    /// <summary>
    /// Switching between sale and return is allowed only on an empty sale with `EwicSale` 0. The
    /// switch itself is done by `SwitchReturnMode` inside a sale command, with the session and
    /// snapshot captured here.
    /// </summary>
    private async void StartReturnSale(string? invoice = null, Action? closeSource = null)
    {
        if (_working || _modal || !_cart.Ready) return;
        var before = _cart.Current;
        var original = _original;
        if (before.Lines.Count != 0 || before.Header.EwicSale != 0) { Notice("Start an empty sale before changing Sale / Return mode."); return; }
        await RunSaleCommand(async () =>
        {
            await SwitchReturnMode(original!, before, invoice, closeSource);
        }, false);
    }

    /// <summary>
    /// Offers invoice and manual return as two large buttons. Each button's content is a row with
    /// an icon badge and a label with wrapped details, built by the local `Add`. Cancel and closing
    /// the card both answer null.
    /// </summary>
    private Task<NativeReturnMethod?> ChooseReturnMethod()
    {
        var answer = new TaskCompletionSource<NativeReturnMethod?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(Ui.Text("Return sale", 28, true)); var intro = Ui.Text("Choose how to find the items to return.", 17, false, "Muted"); intro.Margin = new Thickness(0, 14, 0, 14); body.Children.Add(intro);
        Action close = () => { };
        void Add(string label, string key, string details, NativeReturnMethod method, string tone)
        {
            var row = Ui.Grid("*", "56,*", 10); row.Height = 68;
            var badge = new Border { Width = 48, Height = 42, CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center, Child = new Image { Source = Ui.ReadIcon(key, "#FFFFFF"), Margin = new Thickness(8) } }; badge.SetResourceReference(Border.BackgroundProperty, "Button." + tone + ".Edge"); AutomationProperties.SetName(badge, label); Ui.Put(row, badge, 0, 0);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; text.Children.Add(Ui.Text(label, 20, true)); var description = Ui.Text(details, 14, false, "Muted"); description.TextWrapping = TextWrapping.Wrap; text.Children.Add(description); Ui.Put(row, text, 0, 1);
            var button = Ui.Button("", () => { answer.TrySetResult(method); close(); }, tone); button.Height = 72; button.Content = row; body.Children.Add(button);
        }
        Add("By invoice", "receipt", "Find the invoice and select its items at the original prices.", NativeReturnMethod.Invoice, "blue");
        Add("Manual return", "barcode", "Scan or search items as before.", NativeReturnMethod.Manual, "slate");
        var cancel = Ui.Button("Cancel", () => { answer.TrySetResult(null); close(); }, "red"); cancel.Height = 50; body.Children.Add(cancel); close = ShowEmbeddedCard(body, 640, () => answer.TrySetResult(null)); cancel.Focus();
        return answer.Task;
    }

    /// <summary>
    /// Returns the selected grid row when it has `Borrador` 0 and, if `ordinary` is set, also
    /// `Deal` 0. It returns null silently while busy or not ready, and with a notice when no
    /// suitable row is selected.
    /// </summary>
    private PreviewLine? SelectedEditableLine(bool ordinary = false)
    {
        if (_modal || _working || !_cart.Ready) return null;
        if (_cartGrid.SelectedItem is PreviewLine row && row.Calculated.Borrador == 0
            && (!ordinary || row.Calculated.Deal == 0)) return row;
        Notice("Select a product line first."); return null;
    }
    /// <summary>
    /// For a whole-sale discount, the anchor line is the selected row if it is an ordinary line,
    /// else the first ordinary line in the cart. For an item discount, the selection must be an
    /// ordinary line. The cart calls back into `ReadNumber` for the percentage.
    /// </summary>
    private async void Discount(bool wholeSale)
    {
        PreviewLine? row;
        if (wholeSale)
        {
            if (_modal || _working || !_cart.Ready) return;
            row = _cartGrid.SelectedItem as PreviewLine;
            // This is true when nothing is selected or when the selected row is `Borrador` or
            // `Deal`. The first cart line with both at 0 is used instead.
            if (row?.Calculated is not { Borrador: 0, Deal: 0 })
                row = _cart.Lines.FirstOrDefault(x => x.Calculated is { Borrador: 0, Deal: 0 });
            if (row is null) { Notice("Add an item before applying a sale discount."); return; }
        }
        else
        {
            row = SelectedEditableLine(true);
            if (row is null) return;
        }
        await RunSaleCommand(() => _cart.DiscountAsync(row.Calculated.LineId, wholeSale, item => ReadNumber(wholeSale ? "Discount Sale" : "Discount Item", PosNumericMode.Percentage, wholeSale ? "All active items" : item.Descrip, item.Discountp, 0, false, 99, false, true)), true);
    }
    /// <summary>
    /// Unlike the discount, this accepts deal lines. The stored coupon is shown to the user as its
    /// absolute value.
    /// </summary>
    private async void Coupon()
    {
        var row = SelectedEditableLine(false);
        if (row is null) return;
        await RunSaleCommand(() => _cart.CouponAsync(row.Calculated.LineId, item => ReadNumber("Coupon Off", PosNumericMode.Price, item.Descrip, Math.Abs(item.Coupon), 0, false, 99.99m, false, true)), true);
    }
    private async void ChangeDescription()
    {
        var row = SelectedEditableLine(false);
        if (row is null) return;
        await RunSaleCommand(() => _cart.DescriptionAsync(row.Calculated.LineId, ReadDescription), true);
    }
    /// <summary>
    /// Asks for an item description on an on-screen keyboard; null when cancelled. Descriptions
    /// are at most 50 characters and are returned trimmed and in upper case.
    /// </summary>
    private Task<string?> ReadDescription(string current)
    {
        // The 40 keys are placed 10 per row, at row index / 10 and column index % 10. For example,
        // 'Q' at index 10 lands in row 1, column 0. Row 4 holds Clear, Space and Delete spanning
        // 3, 4 and 3 columns.
        const string keys = "1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM,./";
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Text("Item description", 27, true));
        var input = new TextBox { Text = current, MaxLength = 50, FontSize = 23, MinHeight = 50, Margin = new Thickness(0, 14, 0, 14) };
        panel.Children.Add(input);
        var feedback = Ui.Text("Up to 50 characters", 14, false, "Muted");
        panel.Children.Add(feedback);
        Action close = () => { };

        void Insert(string text)
        {
            // Counts selected text as replaced. With 48 characters, 2 selected and 1 typed the
            // result is 47 and is allowed, while 50 characters with none selected refuses any key.
            // It also does nothing once the card has answered.
            if (answer.Task.IsCompleted || input.Text.Length - input.SelectionLength + text.Length > 50) return;
            var start = input.SelectionStart;
            input.Text = input.Text.Remove(start, input.SelectionLength).Insert(start, text);
            input.Focus();
            input.Select(start + text.Length, 0);
        }

        void Backspace()
        {
            // With a selection, Backspace deletes the selected text, as inserting an empty string
            // does.
            if (input.SelectionLength > 0) { Insert(""); return; }
            if (input.SelectionStart == 0) return;
            var start = input.SelectionStart;
            input.Text = input.Text.Remove(start - 1, 1);
            input.Focus();
            input.Select(start - 1, 0);
        }

        void Accept()
        {
            if (answer.Task.IsCompleted) return;
            // An empty or whitespace-only text keeps the card open with a message instead of
            // answering.
            var description = input.Text.Trim().ToUpperInvariant();
            if (description.Length == 0)
            {
                feedback.Text = "Enter an item description.";
                input.Focus();
                return;
            }
            answer.TrySetResult(description);
            close();
        }

        var keyboard = Ui.Grid("45,45,45,45,45", "*,*,*,*,*,*,*,*,*,*", 4, 4);
        keyboard.Margin = new Thickness(0, 12, 0, 12);
        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index].ToString();
            Ui.Put(keyboard, Ui.Button(key, () => Insert(key), "slate", null, 17), index / 10, index % 10, 1, 1);
        }
        Ui.Put(keyboard, Ui.Button("Clear", () => { input.Clear(); input.Focus(); }, "red", null, 15), 4, 0, 1, 3);
        Ui.Put(keyboard, Ui.Button("Space", () => Insert(" "), "slate", null, 15), 4, 3, 1, 4);
        Ui.Put(keyboard, Ui.Button("Delete", Backspace, "purple", null, 15), 4, 7, 1, 3);
        panel.Children.Add(keyboard);
        var actions = Ui.Grid("52", "*,*", 8, -1);
        Ui.Put(actions, Ui.Button("Save", Accept, "blue", null, 18), 0, 0, 1, 1);
        Ui.Put(actions, Ui.Button("Cancel", () => close(), "red", null, 18), 0, 1, 1, 1);
        panel.Children.Add(actions);
        // Enter saves instead of reaching the text box. Auto-repeat is ignored, so holding Enter
        // triggers the save only once.
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            if (!e.IsRepeat) Accept();
        };
        close = ShowEmbeddedCard(panel, 700, () => answer.TrySetResult(null));
        input.Focus();
        // Selecting all lets the first key pressed replace the current description. Direct typing
        // is capped by `MaxLength` rather than by `Insert`.
        input.SelectAll();
        return answer.Task;
    }

    /// <summary>
    /// Moves a guest (or, with no guest, the Quick Sale items) of the current check to a check at
    /// the table, as one sale command.
    /// </summary>
    private Task TransferRestaurantToTable(RestaurantTable table, int? guest, NamedOrderLink? chosen = null)
    {
        // Captures the session and the sale snapshot when called, so the transfer works on the
        // state seen at the moment of the request.
        var original = _original!;
        var source = _cart.Current;
        return RunSaleCommand(() => TransferToRestaurantTable(original, table, chosen, guest, source), false);
    }

    private async void RemoveSaleTax()
    {
        if (_modal || _working || !_cart.Ready) return;
        await RunSaleCommand(_cart.RemoveTaxAsync, true);
    }
    /// <summary>
    /// The snapshot is taken before the confirmation card, so the id and revision sent are those
    /// from before the prompt. On success the scan, notes, age check, refund flag and pending
    /// quantity are reset for the next sale.
    /// </summary>
    private async void ClearDraft()
    {
        if (_modal || _working || !_cart.Ready) return;
        var before = _cart.Current;
        var choice = await ConfirmCancelSaleAsync();
        if (!choice.Confirm) return;
        if (await RunSaleCommand(() => _cart.ClearDraftAsync(before.Header.SaleId, before.Header.Revision, choice.NoPrint), false))
        {
            _cartGrid.SelectedItem = null; _verifiedAge = 0; _refundNext = false; _pendingQuantity = 0;
            _menuNotes.Clear(); ClearScan(); Notice("Sale cancelled · Ready for the next sale.");
        }
    }

    /// <summary>
    /// Returns (true, switch state) from "Cancel sale" and (false, false) from Back or from closing
    /// the card. Back gets focus at once. Once the switch has loaded, the dispatcher moves focus to
    /// it at Input priority.
    /// </summary>
    private Task<(bool Confirm, bool NoPrint)> ConfirmCancelSaleAsync()
    {
        var answer = new TaskCompletionSource<(bool Confirm, bool NoPrint)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(Ui.Text("Cancel sale?", 27, true));
        var message = Ui.Text("Clear the current items? Accepted payments must be resolved first.", 19, false, "Ink");
        message.Margin = new Thickness(0, 14, 0, 18);
        body.Children.Add(message);
        var noPrint = CancelSaleNoPrintSwitch();
        var state = Ui.Text("Off", 16, true);
        state.VerticalAlignment = VerticalAlignment.Center;
        var row = Ui.Grid("48", "*,74,40", 10, -1);
        var label = Ui.Text("No print", 19, true);
        label.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(row, label, 0, 0); Ui.Put(row, noPrint, 0, 1); Ui.Put(row, state, 0, 2);
        body.Children.Add(row);
        var details = Ui.Text("On cancels without printing. The cancellation remains available in Ticket.", 14, false, "Muted");
        details.Margin = new Thickness(0, 4, 0, 18);
        body.Children.Add(details);
        AutomationProperties.SetName(noPrint, "No print"); AutomationProperties.SetHelpText(noPrint, "On cancels this sale without printing its cancellation receipt.");
        noPrint.Checked += (_, _) => state.Text = "On"; noPrint.Unchecked += (_, _) => state.Text = "Off";
        noPrint.Loaded += (_, _) => _ = Dispatcher.BeginInvoke(noPrint.Focus, DispatcherPriority.Input);
        var buttons = Ui.Grid("56", "*,*", 10, -1);
        Action close = () => { };
        var confirm = Ui.Button("Cancel sale", () => { answer.TrySetResult((true, noPrint.IsChecked == true)); close(); }, "red");
        var back = Ui.Button("Back", () => { answer.TrySetResult((false, false)); close(); }, "slate");
        Ui.Put(buttons, confirm, 0, 0); Ui.Put(buttons, back, 0, 1); body.Children.Add(buttons);
        close = ShowEmbeddedCard(body, 560, () => answer.TrySetResult((false, false)));
        back.Focus();
        return answer.Task;
    }

    /// <summary>
    /// Builds a switch template from a track named `SwitchTrack` containing a thumb named
    /// `SwitchThumb`. Checked, keyboard focus and disabled states are shown by triggers on those
    /// names. Colors are dynamic resource references, so they follow theme resource changes.
    /// </summary>
    private static ToggleButton CancelSaleNoPrintSwitch()
    {
        var toggle = new ToggleButton { IsChecked = false, IsThreeState = false, Width = 74, Height = 48, Padding = new Thickness(0) };
        var root = new FrameworkElementFactory(typeof(Grid));
        root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var track = new FrameworkElementFactory(typeof(Border), "SwitchTrack");
        track.SetValue(WidthProperty, 66d); track.SetValue(HeightProperty, 34d); track.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); track.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(17)); track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        track.SetResourceReference(Border.BackgroundProperty, "Edge"); track.SetResourceReference(Border.BorderBrushProperty, "Muted");
        var thumb = new FrameworkElementFactory(typeof(Border), "SwitchThumb");
        thumb.SetValue(WidthProperty, 26d); thumb.SetValue(HeightProperty, 26d); thumb.SetValue(MarginProperty, new Thickness(3));
        thumb.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left); thumb.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        thumb.SetValue(Border.CornerRadiusProperty, new CornerRadius(13)); thumb.SetResourceReference(Border.BackgroundProperty, "Ink");
        thumb.SetValue(UIElement.RenderTransformProperty, new TranslateTransform());
        track.AppendChild(thumb); root.AppendChild(track);
        var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = root };
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent"), "SwitchTrack"));
        on.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SelectionInk"), "SwitchThumb"));
        template.Triggers.Add(on);
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Ink"), "SwitchTrack"));
        template.Triggers.Add(focused);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, 0.55));
        template.Triggers.Add(disabled);
        toggle.Template = template;
        return toggle;
    }

    /// <summary>
    /// Answers true only from the accept button, which closes the card only when it set the result
    /// first. Cancel and closing the card answer false through the callback.
    /// </summary>
    private Task<bool> ConfirmInMain(string title, string message, string accept)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(Ui.Text(title, 27, true));
        var text = Ui.Text(message, 19, false, "Ink"); text.Margin = new Thickness(0, 14, 0, 18); body.Children.Add(text);
        var row = Ui.Grid("56", "*,*", 10, -1); Action close = () => { };
        var confirm = Ui.Button(accept, () => { if (answer.TrySetResult(true)) close(); }, "blue");
        var cancel = Ui.Button("Cancel", () => { close(); }, "red"); Ui.Put(row, confirm, 0, 0); Ui.Put(row, cancel, 0, 1); body.Children.Add(row);
        close = ShowEmbeddedCard(body, 560, () => answer.TrySetResult(false)); cancel.Focus();
        return answer.Task;
    }

    /// <summary>
    /// The edit check, the prompt and the change all run inside one sale command. Cancelling the
    /// prompt ends the command with no change. If the session changed or the window is closing
    /// after the prompt, the command fails with a conflict, and the change uses the id and revision
    /// read before the prompt.
    /// </summary>
    private async void ShowServiceSelection()
    {
        if (_working || _modal || !_cart.Ready) return;
        var original = _original;
        var before = _cart.Current;
        await RunSaleCommand(async () =>
        {
            _cart.RequireEditable();
            var service = await ChooseSaleService(before.Header.Service); if (service is null) return;
            if (_closing || original != _original) throw new SaleConflictException("The sale changed. Choose the service again.");
            await _cart.ChangeServiceAsync(service.Value, before.Header.SaleId, before.Header.Revision); Notice(SaleServices.Caption(service.Value));
        }, true);
    }
}
