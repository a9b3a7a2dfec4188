/*
 * Runs the restaurant side of the practice sale workspace: reading floor areas, tables, checks,
 * the menu catalog, history, layout and gratuity settings, and changing tables, checks, guests and
 * setup. Reads go through ReadRestaurantDataAsync, which holds _gate and checks register and
 * restaurant mode before handing the current CartSession to the read. Changes go through Execute,
 * and most first call RestaurantPermission, which checks the sale id and revision before and after
 * authorization. Blocking store and catalog calls run on the thread pool. The menu tree is cached
 * in _restaurantCatalogTree, and _restaurantCatalogOwner records which _original instance it was
 * loaded for.
 */
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Each read runs while _gate is held, after RequireRegister and RequireRestaurant have passed;
    /// the finally block releases the semaphore even when a check or the read throws.
    /// </summary>
    private async Task<T> ReadRestaurantDataAsync<T>(Func<CartSession, Task<T>> read)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            RequireRestaurant();
            return await read(_session!);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Areas, tables and checks are read one after another, and the kitchen protection refresh uses
    /// the same snapshot that goes into the view, so RestaurantKitchenVoidProtectionReady matches
    /// the lines the caller sees.
    /// </summary>
    public Task<RestaurantWorkspaceView> ReadRestaurantAsync() => ReadRestaurantDataAsync(async session =>
    {
        var areas = await session.ListRestaurantAreasAsync();
        var tables = await session.ListRestaurantTablesAsync();
        var checks = await session.ListRestaurantChecksAsync();
        var snapshot = session.Current;
        await RefreshRestaurantKitchenProtectionAsync(snapshot);
        return new RestaurantWorkspaceView(
            areas.ToArray(),
            tables.ToArray(),
            checks.ToArray(),
            snapshot);
    });

    public Task<SaleSnapshot> ReadRestaurantCheckAsync(NamedOrderLink order)
    {
        return ReadRestaurantDataAsync(session => session.ReadOrderAsync(order));
    }

    public Task<RestaurantMenuPage> ReadRestaurantCatalogAsync(
        int department,
        int section,
        string? query,
        int page)
    {
        return ReadRestaurantDataAsync(async _ =>
        {
            // The catalog behind _original must implement IRestaurantCatalog; any other catalog,
            // or a null _original, fails here before the source is touched.
            var catalog = _original?.Catalog as IRestaurantCatalog ??
                throw new InvalidOperationException("Restaurant menu unavailable.");
            RestaurantCatalogTree tree;
            // One 12-second token covers the source check, the tree load and the product query
            // together, so a slow tree load leaves less time for the products.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
            {
                // The source is confirmed unchanged before the cached tree is trusted or reused.
                await _original.Source.EnsureUnchangedAsync(timeout.Token);
                // The cache is rebuilt when it was loaded for a different _original instance
                // (compared by reference) or has never been loaded.
                if (!ReferenceEquals(_restaurantCatalogOwner, _original) ||
                    _restaurantCatalogTree == null)
                {
                    var loaded = await Task.Run(() =>
                        catalog.LoadRestaurantCatalogAsync(timeout.Token), timeout.Token);
                    _restaurantCatalogTree = loaded;
                    _restaurantCatalogOwner = _original;
                }
                tree = _restaurantCatalogTree;
                // A department or section of 0 means no filter. A nonzero section must exist and,
                // when a department is given, belong to it; for example, department 3 with section
                // 7 whose DepartmentId is 4 throws, while department 0 with section 7 passes.
                if ((department != 0 && !tree.Departments.Any(x => x.Id == department)) ||
                    (section != 0 && !tree.Sections.Any(x =>
                        x.Id == section &&
                        (department == 0 || x.DepartmentId == department))))
                    throw new InvalidOperationException(
                        "This menu section is no longer available.");
                var products = await Task.Run(() =>
                    catalog.RestaurantProductsAsync(
                        department,
                        section,
                        query,
                        page,
                        timeout.Token),
                    timeout.Token);
                return new RestaurantMenuPage(tree, products);
            }
        });
    }

    public Task StartRestaurantQuickSaleAsync(Guid saleId, long revision)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            RequireEditable();
            var current = session.Current;
            var tables = await session.ListRestaurantTablesAsync();
            // When the sale is already bound to the Quick Sale table and is still open with no
            // completion time, nothing changes. A completed Quick Sale still has a restaurant
            // assignment, so it fails the emptiness check below.
            if (IsPracticeQuickSale(current, tables))
            {
                // An open Quick Sale is kept exactly as it is; binding it
                // again would only raise the revision.
                if (current.Header.Status == "Open" &&
                    !current.Header.CompletedAt.HasValue)
                    return;
            }
            // A new Quick Sale is only bound to a sale with no table, no linked order and no
            // lines.
            if (current.Header.Restaurant != null || current.Header.Order != null ||
                current.Lines.Count != 0)
                throw new InvalidOperationException(
                    "Finish or hold the current table/check before starting Quick Sale.");
            RestaurantRules.RequireHoldable(current);
            var areas = await session.ListRestaurantAreasAsync();
            // When several tables are named "Quick Sale" (trimmed, any case), the one with the
            // lowest Id by ordinal order is reused.
            var existing = tables.Where(x =>
                    string.Equals(x.Name.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (existing == null)
            {
                // The new table goes into the area named "Dining" if there is one, otherwise into
                // the first area, otherwise into a newly created "Dining" area, and it gets 1
                // seat.
                var area = areas.FirstOrDefault(x =>
                    string.Equals(x.Name, "Dining", StringComparison.OrdinalIgnoreCase)) ??
                    areas.FirstOrDefault() ??
                    await session.CreateRestaurantAreaAsync("Dining");
                existing = await session.CreateRestaurantTableAsync(
                    area.Id,
                    "Quick Sale",
                    1);
            }
            // The revision is checked again because listing and creating areas and tables awaited
            // since the permission check.
            RequireUnchangedSale(saleId, revision);
            // The check name is "Check " plus the first 12 hex digits of the id without hyphens,
            // upper-cased; for example, 1a2b3c4d-5e6f-7081-92a3-b4c5d6e7f809 gives "Check
            // 1A2B3C4D5E6F".
            await session.BindRestaurantTableAsync(
                existing,
                "Check " + saleId.ToString("N")[..12].ToUpperInvariant());
        });
    }

    /// <summary>
    /// The sale is checked both before and after the awaited authorization, so a sale that changes
    /// while authorization is pending is refused rather than acted on.
    /// </summary>
    private async Task RestaurantPermission(
        PosOperation permission,
        Guid saleId,
        long revision)
    {
        RequireRestaurant();
        RequireUnchangedSale(saleId, revision);
        await Authorize(permission);
        RequireUnchangedSale(saleId, revision);
    }

    /// <summary>
    /// The table's current name from the list wins over the name stored in the assignment, so
    /// renaming the table changes the result; the stored TableName is used only when the table is
    /// no longer listed.
    /// </summary>
    private static bool IsPracticeQuickSale(
        SaleSnapshot sale,
        IReadOnlyList<RestaurantTable> tables)
    {
        if (sale.Header.Restaurant is not { } assignment)
            return false;
        var current = tables.FirstOrDefault(x => x.Id == assignment.TableId)?.Name ??
            assignment.TableName;
        return string.Equals(
            current.Trim(),
            "Quick Sale",
            StringComparison.OrdinalIgnoreCase);
    }

    public Task BindRestaurantTableAsync(
        RestaurantTable table,
        string checkName,
        Guid saleId,
        long revision)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            RequireEditable();
            await session.BindRestaurantTableAsync(table, checkName);
        });
    }

    public Task RenameRestaurantCheckAsync(
        RestaurantCheckSummary expected,
        string name,
        Guid saleId,
        long revision)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            RequireEditable();
            // The rename goes straight to the store on the thread pool, with the current snapshot
            // and the expected summary's order link.
            await Task.Run(() => _store!.RenameSavedRestaurantCheck(
                session.Current,
                expected.Order,
                name));
        });
    }

    /// <summary>
    /// Guest assignment skips Authorize; it checks restaurant mode, the sale revision and
    /// editability, and refuses when any line grouped with lineId was sent to the kitchen.
    /// </summary>
    public Task AssignRestaurantGuestAsync(
        Guid lineId,
        int guest,
        Guid saleId,
        long revision)
    {
        return Execute(async session =>
        {
            RequireRestaurant();
            RequireUnchangedSale(saleId, revision);
            RequireEditable();
            await RequireRestaurantLineNotSentAsync(session.Current, lineId);
            await session.AssignRestaurantGuestAsync(lineId, guest);
        });
    }

    public async Task<NamedOrderSummary> SaveRestaurantCheckAsync(
        Guid saleId,
        long revision)
    {
        NamedOrderSummary? result = null;
        await Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            // An active table may still be saved for paying later, but the
            // unsent Quick Sale control check cannot be held or sent.
            var current = session.Current;
            var tables = await session.ListRestaurantTablesAsync();
            // Save does not call RequireEditable, but it does refuse the Quick Sale table, as Send
            // does.
            if (IsPracticeQuickSale(current, tables))
                throw new InvalidOperationException(
                    "Assign Quick Sale to a table before using Hold or Send.");
            result = await session.SaveRestaurantCheckAsync();
        });
        return result!;
    }

    public async Task<NamedOrderSummary?> SendRestaurantCheckAsync(Guid saleId, long revision)
    {
        NamedOrderSummary? result = null;
        await Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            RequireEditable();
            var current = session.Current;
            var tables = await session.ListRestaurantTablesAsync();
            if (IsPracticeQuickSale(current, tables))
                throw new InvalidOperationException(
                    "Assign Quick Sale to a table before using Hold or Send.");
            // Nothing to send when no line is final and no order is linked.
            if (!session.Current.Lines.Any(x => x.Borrador == 0) &&
                session.Current.Header.Order == null)
                return;
            result = await session.SaveRestaurantCheckAsync(
                sendToKitchen: true);
        });
        return result;
    }

    public async Task<NamedOrderSummary?> RecallRestaurantCheckAsync(
        NamedOrderLink order,
        Guid saleId,
        long revision)
    {
        NamedOrderSummary? result = null;
        await Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            RequireEditable();
            // Recall returns whatever summary OpenOrderAsync gives for the order link.
            result = await session.OpenOrderAsync(order);
        });
        return result;
    }

    public async Task<RestaurantArea> CreateRestaurantAreaAsync(string name)
    {
        RestaurantArea? result = null;
        await Execute(async session =>
        {
            // Setup actions pass the current sale's own id and revision, so the check only catches
            // a sale that changes while authorization is awaited.
            await RestaurantPermission(
                PosOperation.RestaurantSetup,
                session.Current.Header.SaleId,
                session.Current.Header.Revision);
            result = await session.CreateRestaurantAreaAsync(name);
        });
        return result!;
    }

    public async Task<RestaurantTable> CreateRestaurantTableAsync(
        string areaId,
        string name,
        int seats)
    {
        RestaurantTable? result = null;
        await Execute(async session =>
        {
            await RestaurantPermission(
                PosOperation.RestaurantSetup,
                session.Current.Header.SaleId,
                session.Current.Header.Revision);
            result = await session.CreateRestaurantTableAsync(areaId, name, seats);
        });
        return result!;
    }

    public Task UpdateRestaurantAreaAsync(
        RestaurantArea expected,
        string name)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(
                PosOperation.RestaurantSetup,
                session.Current.Header.SaleId,
                session.Current.Header.Revision);
            await session.UpdateRestaurantAreaAsync(expected, name);
        });
    }

    public Task DeleteRestaurantAreaAsync(RestaurantArea expected)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(
                PosOperation.RestaurantSetup,
                session.Current.Header.SaleId,
                session.Current.Header.Revision);
            await session.DeleteRestaurantAreaAsync(expected);
        });
    }

    public Task ChangeRestaurantTableAsync(
        RestaurantTable expected,
        RestaurantTable replacement)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(
                PosOperation.RestaurantSetup,
                session.Current.Header.SaleId,
                session.Current.Header.Revision);
            await session.ChangeRestaurantTableAsync(expected, replacement);
        });
    }

    public Task<RestaurantHistoryPage> ReadRestaurantHistoryAsync(
        string? areaId,
        string? status,
        int offset)
    {
        // History is read from the store for this Station with an empty second argument, the given
        // area and status filters, and the paging offset.
        return ReadRestaurantDataAsync(_ => Task.Run(() =>
            _store!.ReadRestaurantHistory(Station, "", areaId, status, offset)));
    }

    public Task<ReceiptDocument> ReadRestaurantHistoryReceiptAsync(
        string? areaId,
        RestaurantHistoryCheck expected)
    {
        return ReadRestaurantDataAsync(_ => Task.Run(() =>
            _store!.ReadRestaurantHistoryReceipt(Station, "", areaId, expected)));
    }

    public Task<RestaurantLayoutDocument> ReadRestaurantLayoutAsync()
    {
        return ReadRestaurantDataAsync(_ => Task.Run(() =>
        {
            // A central layout recorded for the station takes priority and is converted to the
            // local layout form; only without one is the layout file beside the commercial journal
            // read.
            var central = _store!.ReadRestaurantCentral(Station);
            if (central != null)
                return RestaurantCentralLayoutAdapter.ToLocal(
                    RestaurantCentralConfiguration.Read(
                        central.PayloadHex,
                        central.PayloadHash));
            var path = _commercial?.JournalPath ??
                throw new InvalidOperationException(
                    "The commercial station journal is unavailable.");
            return new RestaurantLayoutStore(path).Read();
        }));
    }

    public async Task<RestaurantLayoutDocument> SaveRestaurantLayoutAsync(
        string areaId,
        string revision,
        RestaurantAreaLayout area)
    {
        RestaurantLayoutDocument? result = null;
        await Execute(async session =>
        {
            await RestaurantPermission(
                PosOperation.RestaurantSetup,
                session.Current.Header.SaleId,
                session.Current.Header.Revision);
            // The current areas and tables are listed before the save and handed to the layout
            // store together with the area's layout and the revision string.
            var areas = await session.ListRestaurantAreasAsync();
            var tables = await session.ListRestaurantTablesAsync();
            result = await Task.Run(() =>
            {
                var path = _commercial?.JournalPath ??
                    throw new InvalidOperationException(
                        "The commercial station journal is unavailable.");
                return new RestaurantLayoutStore(path).Save(
                    areaId,
                    revision,
                    area,
                    areas,
                    tables);
            });
        });
        return result!;
    }

    public Task<RestaurantGratuityPolicy> ReadRestaurantGratuitySetupAsync()
    {
        return ReadRestaurantDataAsync(async session =>
        {
            // The tax mask comes from the store; the fee percent and title come from the
            // installation on _original.
            var mask = await Task.Run(() => _store!.ReadRestaurantGratuityTaxes(Station));
            return new RestaurantGratuityPolicy(
                _original!.Installation.GratuityFeePercent,
                mask)
            {
                Title = _original.Installation.RestaurantServiceChargeTitle
            };
        });
    }

    public Task SaveRestaurantGratuityTaxesAsync(int expectedMask, int mask)
    {
        return Execute(async session =>
        {
            // The read journal and commercial sale journal are separate local
            // files.  Never update the durable gratuity setting while an
            // in-memory sale still counts the old base.  Business Settings
            // presents a complete form and closes on success, so disclosing the
            // setup view while dirty would require an additional draft/discard
            // lifecycle.  Keep the authoritative write behind an explicit
            // checkpoint instead; nothing has been durably applied on refusal.
            var snapshot = session.Current;
            // Empty means no lines and no table; a bound table with no lines still blocks the
            // change.
            var safeEmpty = snapshot.Lines.Count == 0 &&
                snapshot.Header.Restaurant == null;
            if (!safeEmpty)
                throw new InvalidOperationException(
                    "Finish or clear the current sale before changing gratuity taxes.");
            // Null Tenders makes the comparison null rather than false, so it passes; an empty
            // entry list also passes, and any entry without VoidedAt throws.
            if (snapshot.Header.Tenders?.Entries.All(x => x.VoidedAt != null) == false)
                throw new InvalidOperationException(
                    "Void all payment lines before changing gratuity taxes.");
            // Do not even accept a stale gratuity line as authority to erase
            // an arbitrary local setting.  The checkbox path is unreachable while
            // dirty; this direct request must preserve the fail-closed rule too.
            if (snapshot.Lines.Any(x =>
                    string.Equals(x.Barcode, "GLXGRAT", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    "Void the visible Tip line before changing gratuity taxes.");

            // expectedMask is handed to the store together with the new mask.
            await Task.Run(() => _store!.SaveRestaurantGratuityTaxes(
                Station,
                expectedMask,
                mask));
        });
    }

    private async Task PreparePracticeRestaurantGratuityAsync(CartSession session)
    {
        // Outside restaurant installations the session's gratuity is left unconfigured.
        if (_original?.Installation.Restaurant != true)
            return;
        var mask = await Task.Run(() => _store!.ReadRestaurantGratuityTaxes(Station));
        // The session gets the same percent, mask and title that ReadRestaurantGratuitySetupAsync
        // reports.
        await session.ConfigureRestaurantGratuityAsync(new(
            _original.Installation.GratuityFeePercent,
            mask)
        {
            Title = _original.Installation.RestaurantServiceChargeTitle
        });
    }

    public Task RenameRestaurantGuestAsync(
        int guest,
        string name,
        Guid saleId,
        long revision)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            RequireEditable();
            await session.RenameRestaurantGuestAsync(guest, name);
        });
    }
}
