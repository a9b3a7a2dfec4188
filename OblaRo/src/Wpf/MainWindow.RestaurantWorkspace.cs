/*
 * Runs the restaurant side of the main window. It sends and renames checks and guests, saves floor
 * layouts and reads menu pages and check history. It opens catalog placement panels and polls
 * until their result shows in the local menu. It also moves dragged items to tables, polls kitchen
 * progress on a timer and preloads modifier catalogs for the lines of the open sale. Most handlers
 * refuse to start while _working or _modal is set. They capture _original before awaiting and drop
 * their result if it changed meanwhile. Generation counters and request sets keep stale reads of
 * the menu, history and kitchen status from overwriting newer ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private async void SendRestaurantCheck()
    {
        // Ignored while another command or prompt runs, or before the restaurant view and the cart
        // are ready.
        if (_working || _modal || !_restaurantReady || !_cart.Ready) return;
        // The snapshot taken here supplies the sale id and revision the send is made against, so
        // it targets the sale as the user saw it.
        SaleSnapshot before = _cart.Current;
        // The session is captured so each step after an await can tell whether the window has
        // since moved to another session and stop.
        OriginalPosSession original = _original!;
        // A Quick Sale is not sent here: the user is sent to the floor to pick a table. This
        // happens only while the sale is Open and has at least one line whose Borrador is 0 and
        // that was not removed by a modifier edit.
        if (_restaurantScene?.Cart.IsQuickSale == true)
        {
            if (before.Header.Status != "Open" || !before.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)) return;
            ClearRestaurantTransferGesture();
            ShowRestaurantTables();
            Notice("Choose an area and destination table for this Quick Sale.");
            return;
        }
        await RunSaleCommand(async () =>
        {
            // A null result means nothing was saved, and the notice at the end then only says
            // Tables.
            NamedOrderSummary? saved = await _cart.SendRestaurantCheckAsync(before.Header.SaleId, before.Header.Revision);
            if (_original != original) return;
            // Guest selection goes back to 0 once the check has left the order screen.
            _restaurantGuest = 0;
            await RefreshRestaurantData(false);
            if (_original != original) return;
            _restaurantMode = "tables";
            _restaurantScene!.Show(_restaurantFloor);
            Notice(saved is null ? "Tables" : "Check saved · Kitchen printing queued · KDS delivery is independent.");
        }, false, false);
    }

    private async void SaveRestaurantLayout(string area, string revision, RestaurantAreaLayout layout)
    {
        if (_working || _modal || !_restaurantReady) return;
        OriginalPosSession original = _original!;
        RestaurantLayoutDocument? saved = null;
        // RunSaleCommand's result tells success; saved is filled inside the command only when the
        // store returned a document.
        bool success = await RunSaleCommand(async () => saved = await _cart.SaveRestaurantLayoutAsync(area, revision, layout), true, false);
        if (original != _original) return;
        // The floor gets null on success, which carries no message, and an error text otherwise.
        _restaurantFloor.ReportSaveResult(success ? null : "The layout was not saved. Review the changes and try again.");
        // The cached layout is replaced and the panels rebound only with the document the store
        // returned.
        if (success && saved is not null)
        {
            _restaurantLayout = saved;
            BindRestaurantPanels();
        }
    }

    private async void RenameRestaurantCheck(RestaurantCheckSummary check)
    {
        if (_working || _modal || !_restaurantReady) return;
        // The revision is read before the name prompt opens, so the rename applies to the sale as
        // it was when the user chose to rename.
        OriginalPosSession original = _original!; SaleSnapshot before = _cart.Current;
        await RunSaleCommand(async () =>
        {
            string? name = await ReadRestaurantCheckName(check.Restaurant.CheckName);
            // A null name means the prompt was cancelled or closed.
            if (name is null || original != _original) return;
            await _cart.RenameRestaurantCheckAsync(check, name, before.Header.SaleId, before.Header.Revision);
            await RefreshRestaurantData(false);
        });
    }

    /// <summary>
    /// Shows an embedded card with a text box and an on-screen keyboard. The returned task
    /// completes with the validated name on Save, or with null on Cancel, Escape or another close
    /// of the card.
    /// </summary>
    private Task<string?> ReadRestaurantCheckName(string current, string title = "Check name", string kind = "check", bool allowEmpty = false)
    {
        // Forty keys laid out ten per row fill keyboard rows 0 to 3. For example, index 23 ('F')
        // lands on row 2, column 3, and row 4 is left for Clear, Space and Delete.
        const string keys = "1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM,. ";
        // Continuations run asynchronously, so the awaiting caller does not resume inside the
        // button or key handler that set the result.
        TaskCompletionSource<string?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Text(title, 27, true));
        TextBox input = new() { Text = current, MaxLength = 40, FontSize = 23, MinHeight = 50, Margin = new Thickness(0, 14, 0, 14) };
        panel.Children.Add(input);
        var feedback = Ui.Text("Up to 40 characters", 14, false, "Muted");
        panel.Children.Add(feedback);
        // A no-op until ShowEmbeddedCard returns the real close action below; Save and Cancel call
        // whatever close holds at that time.
        Action close = () => { };

        void Type(string text)
        {
            // The on-screen keys respect the 40 character limit that MaxLength applies only to
            // typing; the selected text counts as replaced, and the caret lands after the
            // inserted text.
            if (input.Text.Length - input.SelectionLength + text.Length > 40) return;
            // For example, with text "ABC" and "B" selected from start 1, typing "X" gives "AXC"
            // and puts the caret at 2.
            int start = input.SelectionStart;
            input.Text = input.Text.Remove(start, input.SelectionLength).Insert(start, text);
            input.Focus();
            input.Select(start + text.Length, 0);
        }

        void Delete()
        {
            // Delete always removes the last character, whatever the caret position or selection,
            // then moves the caret to the end.
            if (input.Text.Length > 0)
                input.Text = input.Text[..^1];
            input.CaretIndex = input.Text.Length;
            input.Focus();
        }

        void Save()
        {
            string value;
            try
            {
                // Guest names may be empty and are normalized as guest names; other names must be
                // 1 to 40 characters without control characters.
                value = allowEmpty
                    ? RestaurantGuestNaming.Normalize(input.Text)
                    : RestaurantRules.Name(input.Text, kind);
            }
            catch (ArgumentException ex)
            {
                // On a rejected name the message replaces the hint and the prompt stays open for
                // another try.
                feedback.Text = ex.Message;
                input.Focus();
                return;
            }
            // TrySetResult succeeds only once, so repeated saves cannot close the prompt twice.
            if (answer.TrySetResult(value)) close();
        }

        void Cancel()
        {
            // If a name was already saved, this null result is ignored, but close still runs.
            answer.TrySetResult(null);
            close();
        }

        PosGrid keyboard = Ui.Grid("45,45,45,45,45", "*,*,*,*,*,*,*,*,*,*", 4, 4);
        keyboard.Margin = new Thickness(0, 12, 0, 12);
        for (int index = 0; index < keys.Length; index++)
        {
            string key = keys[index].ToString();
            // The space key is drawn as a visible symbol but types a real space.
            Ui.Put(keyboard, Ui.Button(key == " " ? "␣" : key, () => Type(key), "slate", null, 17), index / 10, index % 10, 1, 1);
        }
        // Clear covers columns 0 to 2, Space 3 to 6 and Delete 7 to 9 of the bottom row.
        Ui.Put(keyboard, Ui.Button("Clear", () => { input.Clear(); input.Focus(); }, "red", null, 15), 4, 0, 1, 3);
        Ui.Put(keyboard, Ui.Button("Space", () => Type(" "), "slate", null, 15), 4, 3, 1, 4);
        Ui.Put(keyboard, Ui.Button("Delete", Delete, "purple", null, 15), 4, 7, 1, 3);
        panel.Children.Add(keyboard);
        PosGrid actions = Ui.Grid("52", "*,*", 8, -1);
        Ui.Put(actions, Ui.Button("Save", Save, "blue", null, 18), 0, 0, 1, 1);
        Ui.Put(actions, Ui.Button("Cancel", Cancel, "red", null, 18), 0, 1, 1, 1);
        panel.Children.Add(actions);
        // Enter and Escape are marked handled so the text box does not also process them.
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Save();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel();
            }
        };
        // The card's callback completes the answer with null if it has not been set yet.
        close = ShowEmbeddedCard(panel, 700, () => answer.TrySetResult(null));
        input.Focus();
        // Selecting the current name lets the first key press replace it.
        input.SelectAll();
        return answer.Task;
    }

    private void EnsureRestaurantCatalog()
    {
        RestaurantMenuPage cachedCatalog = _restaurantCachedCatalog;
        // The cached page is reused only when it was read for the current generation; a bumped
        // generation forces a fresh read of page 0.
        if (cachedCatalog is not null && _restaurantCachedCatalogGeneration == _restaurantCatalogGeneration)
        {
            // The last argument tells Bind whether the current sale carries restaurant data.
            _restaurantCatalog.Bind(cachedCatalog, _restaurantDepartment, _restaurantSection,
                _restaurantQuery, _restaurantCatalogGeneration, _cart.Current.Header.Restaurant is not null);
            return;
        }
        // The task is discarded because ReadRestaurantCatalogPage handles its own failures.
        _ = ReadRestaurantCatalogPage(_restaurantCatalogGeneration, 0, true);
    }

    /// <summary>
    /// Starts a new catalog search with the current department, section and query: a fresh
    /// generation sets its page reads apart from those of earlier searches.
    /// </summary>
    private void RefreshRestaurantCatalog(bool loading)
    {
        _restaurantCatalogGeneration++;
        // Reads already running for older generations see the new number and drop their results.
        _ = ReadRestaurantCatalogPage(_restaurantCatalogGeneration, 0, loading);
    }

    private async Task ReadRestaurantCatalogPage(long generation, int page, bool loading)
    {
        // A read is skipped when it is no longer the current generation, or when the same
        // generation and page is already being read; the pair leaves the set in the finally block
        // so a retry can run.
        if (!_restaurantReady || !RestaurantActive || generation != _restaurantCatalogGeneration
            || !_restaurantPageReads.Add((generation, page)))
            return;
        OriginalPosSession original = _original!;
        // The filters are copied before the await so Bind reports the values the page was actually
        // read with.
        int department = _restaurantDepartment;
        int section = _restaurantSection;
        string query = _restaurantQuery;
        if (loading)
            _restaurantCatalog.SetLoading(true);
        try
        {
            RestaurantMenuPage menuPage = await _cart.ReadRestaurantCatalogAsync(department, section, query, page);
            // Results arriving after a newer search started, a session change or window closing
            // are discarded.
            if (_closing || original != _original || generation != _restaurantCatalogGeneration)
                return;
            _restaurantCachedCatalog = menuPage;
            _restaurantCachedCatalogGeneration = generation;
            _restaurantCatalog.Bind(menuPage, department, section, query, generation, _cart.Current.Header.Restaurant is not null);
        }
        catch (Exception)
        {
            // Only the current search reports its failure; a failed stale read stays silent.
            if (original == _original && generation == _restaurantCatalogGeneration)
                _restaurantCatalog.ReportPageFailure(generation, page, "The menu could not be read. Try again.");
        }
        finally
        {
            _restaurantPageReads.Remove((generation, page));
            // A stale read leaves the loading state alone, since it belongs to the newer search.
            if (loading && original == _original && generation == _restaurantCatalogGeneration)
                _restaurantCatalog.SetLoading(false);
        }
    }

    private async Task ReadRestaurantHistory(bool append)
    {
        // History exists only on the checks screen with an area chosen; the "open" filter has no
        // history to page through.
        if (!_restaurantReady || _restaurantMode != "checks" || _restaurantArea.Length == 0) return;
        string status = _restaurantChecks.StatusFilter, area = _restaurantArea;
        if (status == "open") return;
        // Each call takes a new request number, so only the latest request may apply its page.
        OriginalPosSession original = _original!; int request = ++_restaurantHistoryGeneration;
        if (!append) _restaurantHistory.Clear();
        // The offset is the number of checks already held: with 50 loaded, an append asks for the
        // page starting at 50, and a fresh read starts at 0.
        int offset = _restaurantHistory.Count;
        try
        {
            RestaurantHistoryPage page = await _cart.ReadRestaurantHistoryAsync(area, status, offset);
            // The page is dropped if a newer request started or the area or status filter changed
            // during the read.
            if (_closing || original != _original || request != _restaurantHistoryGeneration
                || area != _restaurantArea || status != _restaurantChecks.StatusFilter) return;
            _restaurantHistory.AddRange(page.Checks);
            // For example, with Paid 30 and Cancellations 5, the "paid" filter expects 30,
            // "cancellation" 5 and any other filter 35. Holding 20 of 35 keeps the more-available
            // flag set.
            int total = status == "paid" ? page.Paid : status == "cancellation" ? page.Cancellations : page.Paid + page.Cancellations;
            _restaurantChecks.SetHistory(_restaurantHistory, true, null, _restaurantHistory.Count < total);
        }
        catch (Exception)
        {
            // On failure the screen is given an empty list with a retry message; the held list is
            // left as it was.
            if (original == _original && request == _restaurantHistoryGeneration)
                _restaurantChecks.SetHistory([], true, "Check history could not be loaded. Retry to view its status.", false);
        }
    }

    private async void OpenRestaurantReceipt(RestaurantHistoryCheck check)
    {
        if (_working || _modal || !_restaurantReady) return;
        OriginalPosSession original = _original!;
        // The area is captured so the receipt is read from the area the check was listed under.
        string area = _restaurantArea;
        await RunSaleCommand(async () =>
        {
            ReceiptDocument document = await _cart.ReadRestaurantHistoryReceiptAsync(area, check);
            if (_closing || original != _original) return;
            StackPanel panel = new() { Margin = new Thickness(24) };
            panel.Children.Add(Ui.Text("Saved receipt", 26, true));
            panel.Children.Add(new TextBox
            {
                Text = ReceiptDocuments.DisplayText(document), IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"), FontSize = 16, Height = 480,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            // close is assigned by ShowEmbeddedCard before the card is on screen, so the button
            // never calls the null placeholder.
            Action close = null!;
            Button done = Ui.Button("Close", () => close(), "slate", null, 18); done.Height = 48;
            panel.Children.Add(done);
            close = ShowEmbeddedCard(panel, 790); done.Focus();
        });
    }

    private void ShowRestaurantTenderChoices() => ShowRestaurantPayment();

    /// <summary>
    /// A missing modifier class is passed as 0, and the panel is opened in modifier mode.
    /// </summary>
    private Task ManageRestaurantModifierCatalogAsync(int parentItem, int? modifierClass)
        => ShowRestaurantPlacementAsync(RestaurantCatalogAction.LinkModifierClass, parentItem, modifierClass ?? 0, true);

    private async Task ShowRestaurantPlacementAsync(
        RestaurantCatalogAction action, int parentItem = 0, int modifierClass = 0, bool fromModifier = false)
    {
        // _restaurantPlacementOpening lets only one placement panel be open at a time; _original
        // is captured here for the checks after each await.
        if (_closing || _restaurantPlacementOpening || !RestaurantActive || !_restaurantReady
            || !_cart.Ready || _original is not { } original)
            return;
        // From the modifier panel, that panel must be open and have a positive parent item.
        // Otherwise no other command or prompt may be running.
        if (fromModifier
            ? _modifierPanel is null || parentItem <= 0
            : _modal || _working)
            return;
        _restaurantPlacementOpening = true;
        try
        {
            // Authorization failures land in the general catch and are shown as a notice.
            await _cart.AuthorizeCatalogMaintenanceAsync();
            if (_closing || _original != original) return;
            using RestaurantPlacementPanel panel = new(
                action, _restaurantDepartment, _restaurantSection, parentItem, modifierClass,
                _cart.ReadRestaurantPlacementChoicesAsync, _cart.PrepareRestaurantPlacementAsync,
                _cart.SaveRestaurantPlacementAsync, _lifetime.Token);
            // Each save the panel reports starts the notice and the visibility polling below.
            panel.Saved += (placement, saved) => ObserveRestaurantPlacement(
                original, placement, saved);
            Action close = null!;
            panel.CloseRequested += () => close();
            close = ShowEmbeddedCard( panel, 760, onClose: () => panel.Dispose());
            // Initialization is not awaited; the method waits on the panel's answer, which ends
            // the placement flow.
            panel.InitializeAsync();
            await panel.Answer;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!_closing && _original == original)
                Notice(OblaRo.App.UserFacingMessages.Text(error.Message));
        }
        finally
        {
            // Reset in every case, so a failed or cancelled attempt does not block the next one.
            _restaurantPlacementOpening = false;
        }
    }

    private void ObserveRestaurantPlacement(
        OriginalPosSession original, RestaurantCatalogPlacement placement,
        RestaurantCatalogPlacementSave saved)
    {
        if (_closing || _original != original) return;
        // The notice tells the three save states apart: confirmed, queued locally, or neither.
        Notice(saved.Completed ? "Catalog operation confirmed; checking the local menu."
            : saved.Queued ? "Saved locally · Synchronization pending. The open check was not changed."
                : "The catalog change is not confirmed. Review synchronization.");
        // Polling needs an operation id and a queued or completed save. HashSet.Add fails for an
        // id already being watched, which keeps one observer per operation.
        if (saved.OperationId == Guid.Empty || !saved.Queued && !saved.Completed
            || !_restaurantPlacementObservers.Add(saved.OperationId)) return;
        _ = ObservePlacement();

        async Task ObservePlacement()
        {
            // The first attempt runs at once and each later one waits 2 seconds, so 90 attempts
            // span about 178 seconds.
            const int maximumAttempts = 90;
            TimeSpan retry = TimeSpan.FromSeconds(2);
            int seconds = (int)retry.TotalSeconds;
            // Polling stops early when the window closes or the session changes.
            for (int attempt = 1; attempt <= maximumAttempts && !_closing && _original == original; attempt++)
            {
                try
                {
                    if (attempt > 1) await Task.Delay(retry, _lifetime.Token);
                    // The current department, section and query are read on every attempt, so a
                    // filter change during polling is taken into account.
                    if (await ReadRestaurantPlacementVisibilityAsync(
                        saved.Completed, placement, _restaurantDepartment, _restaurantSection,
                        _restaurantQuery, _lifetime.Token))
                    {
                        if (!_closing && _original == original)
                        {
                            // The refresh is only requested here; TryRefreshRestaurantPlacement
                            // runs it now if the window is idle, and the flag keeps it pending
                            // otherwise.
                            _restaurantPlacementRefreshOwner = original;
                            _restaurantPlacementRefreshNeeded = true;
                            TryRefreshRestaurantPlacement();
                        }
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation of the window lifetime ends polling without a record.
                    return;
                }
                catch (Exception error)
                {
                    // Other errors are recorded with the retry interval in the message, and
                    // polling continues with the next attempt.
                    if (!_closing && _original == original && _cart.Ready)
                        _cart.RecordSaleFailure("restaurant.placement", error, $"The local menu is still being confirmed; it will refresh after {seconds} seconds.");
                }
            }
        }
    }

    /// <summary>
    /// Whether the local restaurant menu already shows a placement: the department or section in
    /// the menu tree, or the moved item on the first page of its new department and section.
    /// Modifier links do not show in the menu and count once the catalog operation is confirmed.
    /// </summary>
    private async Task<bool> ReadRestaurantPlacementVisibilityAsync(bool completed,
        RestaurantCatalogPlacement placement, int department, int section, string query, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Modifier actions have no menu entry to look for, so the confirmation flag alone decides.
        if (placement.Action is RestaurantCatalogAction.LinkModifierClass or RestaurantCatalogAction.AddModifierItem)
            return completed;
        var move = placement.Action == RestaurantCatalogAction.MoveItem;
        // A moved item is looked for on page 0 of its target department and section with no query;
        // other actions read the menu as currently filtered.
        var menu = move
            ? await _cart.ReadRestaurantCatalogAsync(placement.DepartmentId, placement.SectionId, null, 0)
            : await _cart.ReadRestaurantCatalogAsync(department, section, query, 0);
        cancellation.ThrowIfCancellationRequested();
        // Departments and sections are found in the menu tree; items are found among the page's
        // products.
        return placement.Action switch
        {
            RestaurantCatalogAction.ShowDepartment => menu.Tree.Departments.Any(x => x.Id == placement.SubjectId),
            RestaurantCatalogAction.ShowSection => menu.Tree.Sections.Any(x => x.Id == placement.SubjectId),
            _ => menu.Page.Products.Any(x => x.Id == placement.SubjectId)
        };
    }

    private void TryRefreshRestaurantPlacement()
    {
        if (!_restaurantPlacementRefreshNeeded) return;
        // A pending refresh that belongs to an earlier session is dropped.
        if (_restaurantPlacementRefreshOwner != _original)
        {
            _restaurantPlacementRefreshNeeded = false;
            return;
        }
        // While the window is busy the flag stays set, so a later call can still run the refresh.
        if (_closing || !RestaurantActive || !_restaurantReady || _working || _modal || _modifierPanel is not null)
            return;
        _restaurantPlacementRefreshNeeded = false;
        // Bumping the generation makes the cached page stale, so EnsureRestaurantCatalog reads it
        // again. In other modes the next call to EnsureRestaurantCatalog does the same.
        _restaurantCatalogGeneration++;
        if (_restaurantMode == "order") EnsureRestaurantCatalog();
    }

    private void AttachRestaurantDrag(RestaurantScene scene)
    {
        // Each mounted scene gets the shared coordinator, but the validator and handlers below are
        // attached once.
        scene.Cart.DragCoordinator = _restaurantDrag;
        _restaurantFloor.DragCoordinator = _restaurantDrag;
        if (_restaurantDragAttached) return;
        _restaurantDragAttached = true;
        // A drop is accepted only while the window is idle and the cart still holds the sale id
        // and revision the drag started from.
        _restaurantDrag.ScopeValidator = payload => !_closing
            && !_working && !_modal && !_restaurantLayoutEditing && _restaurantReady && _cart.Ready
            && _cart.Current.Header.SaleId == payload.SourceSaleId
            && _cart.Current.Header.Revision == payload.SourceRevision;
        _restaurantDrag.DropRequested += DropRestaurantPayload;
        // The coordinator is disposed with the window.
        Closed += (_, _) => _restaurantDrag.Dispose();
    }

    private async Task MoveRestaurantDroppedProduct(RestaurantDragPayload payload, RestaurantTable table)
    {
        OriginalPosSession original = _original!;
        await RunSaleCommand(async () =>
        {
            // Modifier catalog reads belong to the source sale and are released before the move
            // changes it.
            ReleaseRestaurantTracks();
            // The transfer is prepared against the target table first, and the move uses that
            // preview.
            var preview = await _cart.PrepareRestaurantTransferAsync(table);
            if (original != _original) return;
            await _cart.MoveRestaurantItemAsync(preview, payload.LineId!.Value);
            if (original != _original) return;
            // If the move left the sale not open, there is nothing to seat at the table, so the
            // floor is shown instead.
            if (_cart.Current.Header.Status != "Open")
            {
                _restaurantMode = "tables";
                _restaurantScene?.Show(_restaurantFloor);
                await RefreshRestaurantData(false);
                RefreshRestaurantCart();
                return;
            }
            // With the sale still open, the order screen is shown with the catalog ready.
            _restaurantTablePicker = false;
            _restaurantMode = "order";
            await RefreshRestaurantData(false);
            RefreshRestaurantCart();
            EnsureRestaurantCatalog();
        }, false, false);
    }

    /// <summary>
    /// Makes a guest of the current check the one new items go to; guest 0 is the host and
    /// numbers above 99 are ignored.
    /// </summary>
    private Task ChangeRestaurantGuest(int guest)
    {
        // Values outside 0 to 99 leave the current guest unchanged.
        if (guest is < 0 or > 99) return Task.CompletedTask;
        _restaurantGuest = guest;
        RefreshRestaurantCart();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs a swipe action of a restaurant cart row on that line: the line and its guest are
    /// selected first; void runs in the current command, while quantity, price and modifiers open
    /// their prompts once the command has ended. Draft and edit-removed lines and unknown actions
    /// do nothing.
    /// </summary>
    private async Task ApplyRestaurantLineAction(Guid id, string action)
    {
        // Only lines that the swipe actions may change are found; for any other id the method
        // returns without effect.
        var selected = _cart.Lines.FirstOrDefault(x => x.Calculated.LineId == id
            && x.Calculated.Borrador == 0 && !x.Calculated.ModifierRemovedByEdit);
        if (selected == null) return;
        _restaurantGuest = selected.Calculated.RestaurantGuest;
        _cartGrid.SelectedItem = selected;
        switch (action)
        {
            case "void": await _cart.VoidAsync(selected); break;
            // BeginInvoke queues the edit prompt on the dispatcher and does not wait for it.
            case "quantity": _ = Dispatcher.BeginInvoke(new Action(EditQuantity)); break;
            case "price": _ = Dispatcher.BeginInvoke(new Action(EditPrice)); break;
            case "modify": _ = Dispatcher.BeginInvoke(new Action(EditModifiers)); break;
        }
    }

    private async void RenameRestaurantGuest(int guest)
    {
        if (_working || _modal || !_restaurantReady || !_cart.Ready || guest is < 0 or > 99) return;
        SaleSnapshot before = _cart.Current;
        OriginalPosSession original = _original!;
        // Guest names exist only on sales that carry restaurant data.
        if (before.Header.Restaurant is null) return;
        await RunSaleCommand(async () =>
        {
            // The guest's current name is the prompt's starting text.
            string name = RestaurantGuestNaming.Name(before, guest);
            string? edited = await ReadRestaurantCheckName(
                name,
                RestaurantGuestPayments.Caption(guest) + " name",
                "guest",
                allowEmpty: true);
            if (edited is null || original != _original || _closing) return;
            // The rename is made against the revision read before the prompt opened.
            await _cart.RenameRestaurantGuestAsync(guest, edited, before.Header.SaleId, before.Header.Revision);
            if (original == _original && !_closing) RefreshRestaurantCart();
        });
    }

    private void StartRestaurantKitchenProgress()
    {
        // Only one timer is created, however often this is called.
        if (_restaurantKitchenClock is not null) return;
        // Background priority lets the 5 second ticks run after input and rendering work.
        _restaurantKitchenClock = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        _restaurantKitchenClock.Tick += async (_, _) =>
        {
            // A pending central change is refreshed only when no command, prompt, layout edit or
            // drag is in progress.
            if (_restaurantCentralChanged && !_closing && _restaurantReady && !_working && !_modal && !_restaurantLayoutEditing && !_restaurantDrag.IsDragging)
                await RefreshRestaurantData(true);
            await RefreshRestaurantKitchenProgress();
        };
        Closed += (_, _) => _restaurantKitchenClock.Stop();
        _restaurantKitchenClock.Start();
    }

    private async Task RefreshRestaurantKitchenProgress()
    {
        // The read runs only while the floor is visible and no layout edit or drag is in progress.
        // _restaurantKitchenReading keeps ticks from overlapping a read that is still running.
        if (_closing || !_restaurantReady || !_restaurantFloor.IsVisible
            || _restaurantLayoutEditing || _restaurantDrag.IsDragging
            || _restaurantKitchenReading || _restaurantView is not { } view)
            return;
        SaleSnapshot sale = _cart.Current;
        _restaurantKitchenReading = true;
        // The generation and session are captured so a result from an older view or session can be
        // recognized and dropped.
        int generation = _restaurantGeneration; OriginalPosSession? owner = _original;
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            IReadOnlyDictionary<string, KitchenStage> progress = await
                _cart.ReadRestaurantKitchenProgressAsync(view with { Sale = sale }, timeout.Token);
            // Progress is applied only if nothing changed during the read: same generation,
            // session, view object, sale id and revision, and no edit or drag began.
            if (_closing || generation != _restaurantGeneration || owner != _original
                || !ReferenceEquals(view, _restaurantView) || _cart.Current.Header.SaleId != sale.Header.SaleId
                || _cart.Current.Header.Revision != sale.Header.Revision
                || _restaurantLayoutEditing || _restaurantDrag.IsDragging) return;
            // A success clears the failure flag, so the next failure is recorded again.
            _restaurantFloor.SetKitchenProgress(progress); _restaurantKitchenFailed = false;
        }
        catch (Exception error)
        {
            if (!_closing && generation == _restaurantGeneration && owner == _original)
            {
                try
                {
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // When the kitchen status read fails, printer acceptance is tried as a
                    // fallback with a 2 second limit.
                    timeout.CancelAfter(TimeSpan.FromSeconds(2));
                    IReadOnlyDictionary<string, KitchenStage> printed = await
                        _cart.ReadRestaurantKitchenPrintProgressAsync(view with { Sale = sale }, timeout.Token);
                    if (!_closing && generation == _restaurantGeneration && owner == _original
                        && ReferenceEquals(view, _restaurantView) && _cart.Current.Header.SaleId == sale.Header.SaleId
                        && _cart.Current.Header.Revision == sale.Header.Revision
                        && !_restaurantLayoutEditing && !_restaurantDrag.IsDragging)
                        _restaurantFloor.SetKitchenProgress(printed);
                }
                catch (Exception printorError)
                {
                    if (!_closing && generation == _restaurantGeneration && owner == _original)
                    {
                        // With both reads failed, the floor is cleared of progress rather than
                        // left with old stages.
                        _restaurantFloor.SetKitchenProgress(new Dictionary<string, KitchenStage>());
                        if (!_restaurantKitchenFailed)
                            _cart.RecordSaleFailure("kitchen.printer-status", printorError,
                                "Kitchen printer acceptance unavailable. Local sales remain available.");
                    }
                }
                if (!_closing && generation == _restaurantGeneration && owner == _original)
                {
                    // Each failure is recorded once per run of failures; the flag suppresses
                    // repeats until a success clears it.
                    if (!_restaurantKitchenFailed)
                        _cart.RecordSaleFailure("kds.table-status", error, "Kitchen status unavailable. Local sales remain available.");
                    _restaurantKitchenFailed = true;
                }
            }
        }
        finally { _restaurantKitchenReading = false; }
    }

    private void ReleaseRestaurantTracks()
    {
        CancellationTokenSource? read = _restaurantTrackRead;
        // The field is cleared before cancelling, so the reader's finally block sees that it no
        // longer owns it.
        _restaurantTrackRead = null;
        read?.Cancel();
        _restaurantTracks.Clear();
        _restaurantTrackAttempts.Clear();
        // Guid.Empty means no sale owns the cached modifier catalogs.
        _restaurantTrackSale = Guid.Empty;
    }

    private void EnsureRestaurantTrackScope()
    {
        // The caches are dropped only when the cart moves to a different sale.
        if (!_cart.Ready || _restaurantTrackSale == _cart.Current.Header.SaleId) return;
        ReleaseRestaurantTracks();
        _restaurantTrackSale = _cart.Current.Header.SaleId;
    }

    private HashSet<int> RestaurantTrackProducts()
    {
        IReadOnlyList<DetailLine> lines = _cart.Current.Lines;
        // Roots of every modifier line. A top-level line with a positive Id is returned only if
        // some modifier line has it as root. For example, product 12 with a modifier line under it
        // is included, and a plain product line is not.
        HashSet<Guid> roots = lines.Where(x => x.ModifierParentId != Guid.Empty).Select(x => x.ModifierRootId).ToHashSet();
        return lines.Where(x => x.ModifierParentId == Guid.Empty && roots.Contains(x.LineId) && x.Id > 0)
            .Select(x => x.Id).ToHashSet();
    }

    private void RememberRestaurantTrack(PosModifierCatalog catalog)
    {
        if (!RestaurantActive || !_cart.Ready) return;
        EnsureRestaurantTrackScope();
        _restaurantTracks[catalog.ProductId] = catalog;
        // A catalog loaded elsewhere also counts as attempted, so the reader does not load it
        // again.
        _restaurantTrackAttempts.Add(catalog.ProductId);
    }

    private void PrepareRestaurantTracks()
    {
        if (!RestaurantActive || !_restaurantReady || !_cart.Ready || _original is not { } original) return;
        EnsureRestaurantTrackScope();
        HashSet<int> products = RestaurantTrackProducts();
        // Catalogs and attempts for products no longer in the sale are pruned. A product removed
        // and added again will then be tried again.
        foreach (int id in _restaurantTracks.Keys.Where(id => !products.Contains(id)).ToArray())
            _restaurantTracks.Remove(id);
        _restaurantTrackAttempts.IntersectWith(products);
        // Only one reader runs at a time, and none starts when every product has already been
        // tried.
        if (_restaurantTrackRead is not null || products.All(_restaurantTrackAttempts.Contains)) return;
        // The linked source lets both ReleaseRestaurantTracks and the window lifetime stop the
        // reader.
        CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        Guid sale = _restaurantTrackSale;
        _restaurantTrackRead = lifetime;
        _ = ReadRestaurantTracks(original, sale, lifetime);
    }

    private async Task ReadRestaurantTracks(OriginalPosSession original, Guid sale, CancellationTokenSource lifetime)
    {
        try
        {
            while (RestaurantCurrent(original, sale, lifetime))
            {
                // Product ids are positive, so 0 from FirstOrDefault means nothing is left to
                // load.
                int id = RestaurantTrackProducts().FirstOrDefault(candidate =>
                    !_restaurantTracks.ContainsKey(candidate) && !_restaurantTrackAttempts.Contains(candidate));
                if (id == 0) break;
                // The product is marked as tried before loading, so a failing load is not retried
                // by this loop.
                _restaurantTrackAttempts.Add(id);
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    // The load runs off the UI thread. WaitAsync ends the wait at the 15 second
                    // timeout even if the load itself does not stop.
                    PosModifierCatalog catalog = await Task.Run(() => original.Catalog.LoadModifiersAsync(id, timeout.Token), timeout.Token).WaitAsync(timeout.Token);
                    if (!RestaurantCurrent(original, sale, lifetime)) return;
                    // A catalog is dropped if it is for another product, was already stored, or
                    // its product has since left the sale.
                    if (catalog.ProductId != id || _restaurantTracks.ContainsKey(id) || !RestaurantTrackProducts().Contains(id))
                        continue;
                    _restaurantTracks[id] = catalog;
                    // The cart is not refreshed during a drag, so rows under the pointer are not
                    // rebuilt.
                    if (!_restaurantDrag.IsDragging) RefreshRestaurantCart();
                }
                catch (OperationCanceledException)
                {
                    // A timeout of one product moves on to the next; cancellation of the reader
                    // itself ends the loop.
                    if (!RestaurantCurrent(original, sale, lifetime)) return;
                }
                catch (Exception) { }
            }
        }
        finally
        {
            // The field is cleared only if it still refers to this reader, since a newer reader
            // may have replaced it.
            if (ReferenceEquals(_restaurantTrackRead, lifetime)) _restaurantTrackRead = null;
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// A reader stays current only while the window is open, it has not been cancelled, and both
    /// the session and the tracked sale are unchanged.
    /// </summary>
    private bool RestaurantCurrent(OriginalPosSession original, Guid sale, CancellationTokenSource lifetime) =>
        !_closing && !lifetime.IsCancellationRequested && _original == original && _restaurantTrackSale == sale;

    private void MountRestaurantScene(RestaurantScene scene)
    {
        AttachRestaurantDrag(scene);
        WireRestaurantSetup();
        // The scene is inserted only once and then only made visible.
        if (!_root.Children.Contains(scene))
        {
            Grid.SetRowSpan(scene, _root.RowDefinitions.Count);
            int staleProductAnchor = _root.Children.IndexOf(_detail);
            // The scene goes just before _detail in the child order, or at the end if _detail is
            // absent. Later children of a Grid draw over earlier ones in the same cells.
            _root.Children.Insert(staleProductAnchor < 0 ? _root.Children.Count : staleProductAnchor, scene);
        }
        scene.Visibility = Visibility.Visible;
        _productViewport.SetShown(false);
        _root.Margin = new Thickness(0);
    }
}
