/*
 * Handles JSON requests that the kiosk web view posts as raw messages. Each message is parsed into
 * an id, a command and args, run through one branch of a command chain, and answered through
 * SendKiosk with the same id, carrying either a result or an error text. The kioskBusy flag lets
 * one request run at a time, and the finally block clears it and pushes kiosk state on every path.
 * Commands that change the sale must echo the session's current saleId and revision, then call
 * session methods. Cash and credit send their own replies and return early.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using System.Text.Json;
using System.ComponentModel;
using Microsoft.Maui.Storage;
using OblaRo.Core;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// As an async void event handler it catches every exception itself, so failures become kiosk
    /// error replies or diagnostics records and do not escape to the caller.
    /// </summary>
    private async void OnKioskMessage(object? sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        // Messages shorter than 1 or longer than 65536 characters, or arriving outside an active
        // kiosk session, are dropped with no reply, because no request id has been read yet.
        if (!Kiosk || !active || session == null || posInstallation == null
            || e.Message is not { Length: >= 1 and <= 65536 } m) return;
        // The id stays empty until parsed, and the catch block replies only when it is non-empty,
        // so parse failures before this point send nothing back.
        string id = "";
        // A message that arrives while another request is still running is dropped without a
        // reply; the flag is set before the first await.
        if (kioskBusy) return;
        kioskBusy = true;
        try
        {
            // MaxDepth 20 limits nesting. A JsonException here is not among the exception types
            // whose message is shown, and since id is still empty no reply is sent.
            using var doc = JsonDocument.Parse(m, new JsonDocumentOptions { MaxDepth = 20 });
            var root = doc.RootElement;
            id = root.GetProperty("id").GetString() ?? "";
            // A missing or non-string id property throws before this check; the id must be 1 to 40
            // characters long.
            if (id.Length < 1 || id.Length > 40) throw new ArgumentException("Invalid request.");
            string? command = root.GetProperty("command").GetString();
            var args = root.GetProperty("args");
            // Linking to kioskLifetime means cancelling that source also cancels this request.
            // Init gets 120 seconds because it loads categories and prepares the catalog; every
            // other command gets 30.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(kioskLifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(command == "init" ? 120 : 30));
            var ct = timeout.Token;
            RecordActivity();
            if (command == "init")
            {
                await LoadKioskCategories(ct);
                // The preparation task is stored in the kioskPreparation field before it is
                // awaited, and its result becomes the categories field of the init reply.
                kioskPreparation = PrepareKioskCatalog(ct);
                var startup = await kioskPreparation;
                // The store read runs on the thread pool. When a pending order save exists for
                // this station, the flag restricts later mutating requests to the cash command
                // (see the check further down).
                kioskCashPending = store != null
                    && await Task.Run(() => store.ReadPendingOrderSave(stationNumber) != null, ct);
                if (kioskCashPending) kioskNotice = "Your unpaid order needs confirmation. Choose Cash at the register to recover the same order.";
                kioskReady = true;
                kioskLastState = "";
                SendKioskState();
                SendKiosk(new
                {
                    id,
                    categories = startup,
                    images = kioskReadyImages.Keys.ToArray(),
                    kioskCategoryList = KioskCategories(),
                    network = kioskNetwork,
                    screens = await new KioskScreenFiles(stationNumber).Presentation(),
                });
            }
            else if (command == "uiReady")
            {
                // uiReady and init skip the duplicate-id set, so repeating either one is not
                // rejected.
                if (kioskWeb != null) kioskWeb.Opacity = 1;
                if (kioskCover != null) kioskCover.IsVisible = false;
                SendKiosk(new { id, ok = true });
            }
            else
            {
                // HashSet.Add returns false for an id it already holds, so a resent request with
                // the same id fails instead of running twice.
                if (!kioskCommands.Add(id)) throw new InvalidOperationException("This request has already been received.");
                // Once the set passes 256 ids, one entry is removed, so an id is rejected as a
                // duplicate only while it is still in the set.
                if (kioskCommands.Count > 256) kioskCommands.Remove(kioskCommands.First());
                if (command == "catalog")
                {
                    await RefreshKioskCategoryImages(ct);
                    int page = args.GetProperty("page").GetInt32();
                    // A JSON null section means no category filter. Otherwise the number must
                    // match an Id from KioskCategories, for example section 4 with page 0.
                    int? selected = args.GetProperty("section").ValueKind == JsonValueKind.Null
                        ? (int?)null : args.GetProperty("section").GetInt32();
                    if (page is < 0 or > 1000 || selected is not null && !KioskCategories().Any(s => s.Id == selected)) throw new ArgumentException("Choose an available category.");
                    // pageSize defaults to 12 when the client omits it.
                    int pageSize = args.TryGetProperty("pageSize", out var requestedSize) ? requestedSize.GetInt32() : 12;
                    // The pager receives a loader delegate that fetches by offset, plus
                    // KioskProductAllowed as a filter, and reports HasMore for the client's next
                    // page request.
                    var results = await kioskCatalogPager.ReadAsync(
                        selected, page, pageSize, (offset, token) => KioskCatalogPage(selected, offset, token), KioskProductAllowed, ct);
                    var visible = new HashSet<string>(StringComparer.Ordinal); var products = new List<object>();
                    foreach (var product in results.Items)
                    {
                        var product1 = product.Product;
                        // Items are filtered again here, and only allowed barcodes enter the
                        // visible set.
                        if (!KioskProductAllowed(product1)) continue;
                        visible.Add(product1.Barcode);
                        // When ValueFeeC is positive, the first presentation's price is used
                        // regardless of PriceLevel, so every product here needs at least one
                        // presentation. Otherwise the price comes from the installation's price
                        // level.
                        var p = posInstallation.ValueFeeC > 0m ? new ItemPresentation(product1.Presentations[0].Price,product1.Presentations[0].Price,1,"") : product1.Presentation(posInstallation.PriceLevel);
                        products.Add(new
                        {
                            id = product1.Barcode,
                            name = product1.Name,
                            price = KioskPresentation.Money(p.Price),
                            image = await KioskImage(product1.Image, ct)
                        });
                    }
                    // The visible set is replaced rather than merged, so it holds only the
                    // barcodes from the latest catalog reply.
                    kioskVisibleCodes.Clear(); kioskVisibleCodes.UnionWith(visible);
                    // A negative section selects the menu whose Id is its negation: section -5
                    // picks the menu with Id 5. Single throws if no menu or more than one matches,
                    // and non-negative or null sections leave no menu selected.
                    kioskSelectedMenu = selected is < 0 && posInstallation.Menu != null
                        ? posInstallation.Menu.Single(m => -m.Id == selected) : null;
                    SendKiosk(new { id, products, hasMore = results.HasMore });
                }
                else if (command is "product" or "editProduct")
                {
                    // editProduct resolves an existing sale line. Its product is reloaded by
                    // barcode and must keep the same Id as the line, otherwise the request fails
                    // as unavailable.
                    var edit = command == "editProduct" ? KioskEditableLine(root, args) : null;
                    var current = session!.Current;
                    var product2 = edit != null ? await catalog!.FindAsync(edit.Barcode, posInstallation!, ct)
                            ?? throw new InvalidOperationException("This item is unavailable.")
                        : await KioskProduct(args, ct);
                    PosProduct? checkedProduct = product2;
                    if (!KioskProductAllowed(checkedProduct) || edit != null && checkedProduct.Id != edit.Id)
                        { throw new InvalidOperationException("This item is unavailable at the kiosk."); }
                    PosModifierCatalog modifiers;
                    // Modifiers prepared during init are used first. Otherwise they are loaded
                    // when the catalog implements IPosModifierCatalog, and if it does not, the
                    // product gets an empty group list.
                    if (!kioskPreparedModifiers.TryGetValue(checkedProduct.Id, out modifiers!))
                        modifiers = catalog is IPosModifierCatalog modifierCatalog
                            ? await modifierCatalog.LoadModifiersAsync(checkedProduct.Id, ct)
                            : new PosModifierCatalog(checkedProduct.Id, Array.Empty<PosModifierGroup>());
                    // Prices returned here are keyed by option key and replace option.Price in the
                    // reply whenever a key is present.
                    var modifierPrices = await KioskExtraUnitPrices(modifiers, ct);
                    // The cache maps each stored image name, compared case-insensitively and
                    // including the empty name, to its resolved image, so every distinct name goes
                    // through KioskImage once per request.
                    var optionImages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Builds one group's reply object. It captures optionImages, modifierPrices
                    // and ct from this branch, and its choices follow the group's option order.
                    async Task<object> KioskModifierGroup(PosModifierGroup group)
                    {
                        var choices = new List<object>();
                        foreach (var option in group.Options)
                        {
                            string stored = option.Image ?? "";
                            if (!optionImages.TryGetValue(stored, out var image))
                                optionImages[stored] = image = await KioskImage(stored, ct);
                            choices.Add(new
                            { id = option.Key, name = option.Name,
                              price = KioskPresentation.Money(modifierPrices.TryGetValue(option.Key, out var extra) ? extra : option.Price),
                              image });
                        }
                        // multiple is the inverse of the group's Single flag; minimum and maximum
                        // pass through unchanged.
                        return new {
                            id = group.Id, name = group.Name, minimum = group.Minimum, maximum = group.Maximum,
                            multiple = !group.Single, choices = choices.ToArray()
                        };
                    }
                    var groups = new List<object>();
                    // Groups are awaited one after another, so the reply keeps the catalog's group
                    // order and shares the image cache without concurrent writes.
                    foreach (var group in modifiers.Groups)
                        groups.Add(await KioskModifierGroup(group));
                    // A new product starts from the catalog defaults with no quantities. An edit
                    // restores the keys and counts currently recorded on the line.
                    var selectedExtras = edit == null ? PosModifiers.Defaults(modifiers)
                        : KioskModifierExtras.SelectedKeys(current, edit.LineId);
                    var selectedQuantities = edit == null ? new Dictionary<string, int>()
                        : new Dictionary<string, int>(KioskModifierExtras.RestoreCounts(current, edit.LineId, modifiers));
                    // The current saleId and revision go back to the client so it can echo them
                    // with a later add or editModifiers. instances defaults to 1 when this is not
                    // an edit.
                    SendKiosk(new { id, productId = checkedProduct.Barcode, name = checkedProduct.Name,
                        image = await KioskImage(checkedProduct.Image, ct, hero: true), groups,
                        selectedModifiers = selectedExtras, selectedModifierQuantities = selectedQuantities,
                        lineId = edit?.LineId, instances = edit?.Cant ?? decimal.One,
                        revision = new { saleId = current.Header.SaleId, revision = current.Header.Revision } });
                }
                else if (command == "orderImages")
                {
                    // Only lines with Borrador equal to 0 are included.
                    var lines = session.Current.Lines.Where(x => x.Borrador == 0).ToArray();
                    var images = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Each distinct non-blank image name is resolved once; names that differ only
                    // in case share one entry.
                    foreach (string stored in lines.Select(x => x.Imagen ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                        images[stored] = await KioskImage(stored, ct);
                    // Root lines are those with an empty ModifierParentId, and each lists the
                    // lines whose parent is its LineId. The image values here are raw stored
                    // names, while imageMap holds the resolved images.
                    var modifierImages = lines.Where(x => x.ModifierParentId == Guid.Empty).Select(x => new {
                        parent = x.LineId,
                        name = x.Descrip,
                        names = lines.Where(m => m.ModifierParentId == x.LineId)
                            .Select(m => new { name = m.Descrip, image = m.Imagen ?? "" }).ToArray()
                    }).ToArray();
                    SendKiosk(new { id, imageMap = images, rootModifierDisplay = modifierImages });
                }
                else if (command == "staff")
                {
                    await KioskStaff();
                    string first = id;
                    // The reply pairs the request id with the station's screen presentation read
                    // after KioskStaff completes.
                    SendKiosk(new { id = first, kiosk = await new KioskScreenFiles(stationNumber).Presentation() });
                }
                else
                {
                    // While a cash order is pending, every mutating command other than cash is
                    // refused, which steers the kiosk back to recovering that order.
                    if (kioskCashPending && command != "cash")
                        throw new InvalidOperationException("Recover the pending unpaid order before changing it or starting a card payment.");
                    // Requests are refused while the page is editing, loading, showing a modal or
                    // has writes outstanding.
                    if (editing || loading || IsModalOpen || pendingWrites != 0)
                        throw new InvalidOperationException("Please finish the current step.");
                    // The client must echo the saleId and revision it last saw. Any mismatch
                    // raises SaleConflictException, whose message is shown so the client can
                    // refresh; a missing revision property throws KeyNotFoundException, which gets
                    // the generic text.
                    if (!root.TryGetProperty("saleId", out var saleId)
                        || !Guid.TryParse(saleId.GetString(), out var expected)
                        || expected != session.Current.Header.SaleId
                        || root.GetProperty("revision").GetInt64() != session.Current.Header.Revision)
                        throw new SaleConflictException("Your order was updated. Review the current amounts and try again.");
                    switch (command)
                    {
                        case "add":
                            // Quantity is optional and defaults to 1. If present it must be a JSON
                            // integer from 1 to 99, so 2.5 fails TryGetInt32 and the string "3"
                            // fails the ValueKind check.
                            int quantity = 1;
                            if (args.TryGetProperty("quantity", out var requestedQuantity)
                                && (requestedQuantity.ValueKind != JsonValueKind.Number || !requestedQuantity.TryGetInt32(out quantity)
                                    || quantity is < 1 or > 99))
                                throw new ArgumentException("Choose a whole quantity from 1 to 99.");
                            var product = await KioskProduct(args, ct);
                            var modifiers = catalog is IPosModifierCatalog modifierCatalog
                                ? await modifierCatalog.LoadModifiersAsync(product.Id, ct)
                                : new PosModifierCatalog(product.Id, Array.Empty<PosModifierGroup>());
                            var selected = args.GetProperty("choices").EnumerateArray()
                                .Select(x => x.GetString() ?? "").ToArray();
                            PosModifiers.Validate(modifiers, selected);
                            // The revision is captured before the add. If AddCatalogProduct
                            // returns without changing it, nothing was added and the request
                            // fails.
                            var expectedRevision = session.Current.Header.Revision;
                            var counts = Pos01Page.ReadKioskModifierQuantities(args);
                            // Extra unit prices are loaded only when the client sent modifier
                            // quantities; RequireKioskExtraPrices then checks the two together.
                            var extraPrices = counts != null ? await KioskExtraUnitPrices(modifiers, ct) : null;
                            RequireKioskExtraPrices(counts, extraPrices);
                            await AddCatalogProduct(product, KioskMenuNote(), modifiers, selected, quantity, counts, extraPrices);
                            if (session.Current.Header.Revision == expectedRevision) throw new InvalidOperationException(
                                "The item was not added. Review the item or ask a team member.");
                            break;
                        case "clear":
                            // Clearing is refused while a Jalrera or Ewic payment is pending or
                            // the sale is tied to an order or legacy order.
                            if (JalreraPayments.Pending(session.Current) != null || EwicPayments.Pending(session.Current) != null
                                || session.Current.Header.Order != null || session.Current.Header.LegacyOrder != null)
                                throw new InvalidOperationException("Ask a team member to resolve this payment or saved order before clearing it.");
                            await session.ResetTrialAsync();
                            // After the trial sale resets, the page's selected line, age
                            // verification, refund flag and menu notes are reset as well.
                            selectedLine = null; verifiedAge = 0; refundNext = false; menuNotes.Clear();
                            break;
                        case "remove": await session.VoidAsync(args.GetProperty("id").GetGuid()); break;
                        case "quantity":
                            var line = args.GetProperty("id").GetGuid();
                            // Root lines carrying extras are changed by whole instance count,
                            // together with the echoed revision; other lines take a decimal
                            // quantity.
                            if (KioskModifierExtras.HasExtrasForRoot(session.Current, line))
                            {
                                if (!args.GetProperty("quantity").TryGetInt32(out int instances))
                                    throw new ArgumentException("Choose a whole quantity from 1 to 99.");
                                await session.ChangeKioskModifierQuantityAsync(
                                    line, instances, root.GetProperty("revision").GetInt64());
                            }
                            else await session.ChangeQuantityAsync(line, args.GetProperty("quantity").GetDecimal());
                            break;
                        case "editModifiers":
                            var editable = KioskEditableLine(root, args);
                            // editModifiers requires an open register only when the page is
                            // Commercial; the modifier catalog is loaded the same way as for add.
                            if (Commercial && !await EnsureCommercialRegisterAsync(false))
                                throw new InvalidOperationException("Ask a team member to open this register.");
                            var editableModifiers = catalog is IPosModifierCatalog editableCatalog
                                ? await editableCatalog.LoadModifiersAsync(editable.Id, ct)
                                : new PosModifierCatalog(editable.Id, Array.Empty<PosModifierGroup>());
                            var editedChoices = args.GetProperty("choices").EnumerateArray()
                                .Select(x => x.GetString() ?? "").ToArray();
                            var editCounts = ReadKioskModifierQuantities(args);
                            var editExtraPrices = editCounts != null ? await KioskExtraUnitPrices(editableModifiers, ct) : null;
                            RequireKioskExtraPrices(editCounts, editExtraPrices);
                            await session.ChangeKioskModifiersAsync(
                                editable.LineId, editableModifiers, editedChoices,
                                root.GetProperty("revision").GetInt64(),
                                editCounts, editExtraPrices);
                            break;
                        case "service":
                            // Only ToStay and ToGo are accepted; any other value, or a missing
                            // one, fails.
                            var service = args.GetProperty("value").GetString() switch
                            {
                                "ToStay" => SaleService.ToStay,
                                "ToGo" => SaleService.ToGo,
                                _ => throw new ArgumentException("Choose dine in or take out."),
                            };
                            await session.ChangeServiceAsync(service);
                            break;
                        case "orderName":
                            // The name is optional, and KioskAskOrderName is passed along with it.
                            await session.SetKioskOrderNameAsync(
                                posInstallation.KioskAskOrderName, args.TryGetProperty("name", out var typedName) ? typedName.GetString() : null);
                            break;
                        case "cash":
                        {
                        // Cash needs both the commercial gateway and the local store, since the
                        // pending save is read from the store.
                        if (commercialGateway is null || store is null)
                            throw new InvalidOperationException("Cash orders require a connected store register.");
                        if (!await EnsureCommercialRegisterAsync(false))
                            throw new InvalidOperationException("Ask a team member to open this register.");
                        // When a pending save already exists, marking, tipping and numbering are
                        // skipped and only the legacy order creation below runs again for the
                        // current sale, which is the recovery path that the init notice points to.
                        var pendingOrder = await Task.Run(
                            () => store.ReadPendingOrderSave(stationNumber), ct);
                        if (pendingOrder == null)
                        {
                            // The return value is unused here; any exception it throws stops the
                            // request before the sale is marked.
                            KioskOrders.OrderName(posInstallation.KioskAskOrderName, session.Current.Header.KioskOrderName);
                            decimal kioskTip = 0m;
                            // tipPercent takes precedence over tipCents. Cents are divided by 100,
                            // so 250 becomes a 2.50 tip, and either value then goes through
                            // SaleTips.Validate.
                            if (args.TryGetProperty("tipPercent", out var tipPercent)) kioskTip = SaleTips.Suggested(session.Current, tipPercent.GetInt32());
                            else if (args.TryGetProperty("tipCents", out var tipCents)) kioskTip = tipCents.GetInt64() / 100m;
                            SaleTips.Validate(kioskTip);
                            await commercialGateway.VerifyKioskOrderSchemaAsync(ct);
                            await session.MarkKioskOrderAsync(kioskTip);
                            await session.AssignKioskDailyNumberAsync(DateOnly.FromDateTime(DateTime.Now));
                        }
                        // The flag is raised before the save is attempted, so a failure partway
                        // through still leaves the kiosk restricted to cash.
                        kioskCashPending = true;
                        SavedOriginalOrder? savedOrder = null;
                        Exception? suspendError = null;
                        // The error is held back so the pending state can be re-read from the
                        // store first. That read uses CancellationToken.None so the request
                        // timeout cannot skip it.
                        try
                        {
                            savedOrder = await session.CreateLegacyOrderAsync(
                                commercialGateway, commercialGateway.RequireNamedOrderTargetId(),
                                KioskOrders.Reference(session.Current), ct);
                        }
                        catch (Exception error) { suspendError = error; }
                        var stillPending = await Task.Run(
                            () => store.ReadPendingOrderSave(stationNumber), CancellationToken.None);
                        kioskCashPending = stillPending != null;
                        // Rethrows the captured exception with its original stack trace after
                        // kioskCashPending reflects the store.
                        if (suspendError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(suspendError).Throw();
                        OrderChanged("Order saved · Awaiting payment at a register");
                        // The flag is cleared only after OrderChanged, and kitchen output follows
                        // with the saved order.
                        kioskCashPending = false;
                        await OutputSavedOrderKitchen(savedOrder!);
                        var tender = savedOrder!.Snapshot.Header;
                        SendKiosk(new
                        {
                            id,
                            cashOrder = new
                            {
                                daily = tender.KioskDailyNumber?.Display ?? savedOrder.Origin.Number.ToString(),
                                total = KioskPresentation.Money(DualPricing.TotalForTender(savedOrder.Snapshot, TenderKind.Cash)),
                                message = "Your order is saved as unpaid. Please pay a cashier.",
                            },
                        });
                        // Returning skips the shared notice reset and the bare reply, because the
                        // cash reply has already been sent; the finally block still runs.
                        return;
                        }
                        case "credit":
                        {
                            if (!Commercial || commercialGateway is null)
                                throw new InvalidOperationException("Card payment requires a configured terminal.");
                            // When a Jalrera payment is already pending, this request resumes it:
                            // the order-name check, interface read, tip and daily number are all
                            // skipped.
                            if (JalreraPayments.Pending(session.Current) == null)
                                KioskOrders.OrderName(posInstallation.KioskAskOrderName, session.Current.Header.KioskOrderName);
                            int? expectedDeviceVersion = JalreraPayments.Pending(session.Current) != null
                                ? null : await commercialGateway.ReadPaymentInterfaceAsync(ct);
                            // Only a null result (the resume case) or interface values 3 and 6 let
                            // card payment go ahead.
                            bool deviceVerified = expectedDeviceVersion is null or 3 or 6;
                            if (!deviceVerified) throw new InvalidOperationException("Card payment is unavailable. Please ask a team member.");
                            // The sale id is captured before tendering, because a completed
                            // payment moves the session to a different sale.
                            var startedSaleId = session.Current.Header.SaleId;
                            decimal kioskTip = 0m;
                            if (JalreraPayments.Pending(session.Current) == null)
                            {
                                if (args.TryGetProperty("tipPercent", out var tipPercent)) kioskTip = SaleTips.Suggested(session.Current, tipPercent.GetInt32());
                                else if (args.TryGetProperty("tipCents", out var tipCents)) kioskTip = tipCents.GetInt64() / 100m;
                                SaleTips.Validate(kioskTip);
                                if (!await EnsureCommercialRegisterAsync(false))
                                    throw new InvalidOperationException("Ask a team member to open this register.");
                                await session.AssignKioskDailyNumberAsync(DateOnly.FromDateTime(DateTime.Now));
                            }
                            await JalreraTender(TenderKind.Credit, kioskTip);
                            // Payment counts as done only when the session moved to another sale
                            // and kioskPaidOrder's first item equals the sale that was started.
                            // Its second and third items are then sent as daily and total.
                            bool paid = session.Current.Header.SaleId != startedSaleId
                                && kioskPaidOrder is { } paidOrder && paidOrder.Item1 == startedSaleId;
                            SendKiosk(new { id, paid, daily = paid ? kioskPaidOrder!.Value.Item2 : "",
                                total = paid ? kioskPaidOrder!.Value.Item3 : "" });
                            return;
                        }
                        default: throw new ArgumentException("This kiosk action is unavailable.");
                    }
                    // Every mutating command that reaches this point clears the notice and replies
                    // with only its id; the client picks up changes through SendKioskState in
                    // finally.
                    kioskNotice = "";
                    SendKiosk(new { id });
                }
            }
        }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Kiosk request not completed", null, null, ex);
            // Only these three exception types have their message passed through
            // UserFacingMessages.Text; any other failure gets the fixed text below.
            bool safe = ex is InvalidOperationException or ArgumentException or SaleConflictException;
            string text = safe ? UserFacingMessages.Text(ex.Message) : "The operation could not be confirmed. Your saved order is preserved. Ask a team member before trying again.";
            // When the id was never read there is no request to answer, so the failure is only
            // recorded.
            if (id.Length > 0) SendKiosk(new { id, error = text });
        }
        finally { kioskBusy = false; SendKioskState(); }
    }

}
