/*
 * Runs the self-service kiosk mode and two setup cards: the kitchen display (KDS) connection and
 * the BackOffice link for the KitchenHub menu. ShowKiosk hides the register surfaces and makes the
 * window borderless and maximized, first saving its earlier style, state and resize mode;
 * HideKiosk restores them and stops the network monitor. When adding a kiosk item, the product is
 * looked up again in the catalog and the chain of menus is replayed into notes. If the item needs
 * the register's own dialogs, the kiosk shell is swapped for the register root until the dialogs
 * finish. The setup cards run their network checks through a shared busy gate with a 20-second
 * timeout and report failures through the cart's failure log.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds one kiosk selection to the cart. The product is fetched again and checked against the
    /// kiosk catalog rules before any dialog or cart change happens.
    /// </summary>
    private async Task AddKioskProductAsync(KioskProductItem selected, decimal quantity)
    {
        var original = _original ?? throw new InvalidOperationException("The Kiosk session is unavailable.");
        // A negative CategoryId refers to a menu by its negated id, so -7 selects the menu with Id
        // 7; any other value clears the selected menu. SingleOrDefault throws if two menus share
        // that id.
        _kioskSelectedMenu = selected.CategoryId < 0
            ? original.Installation.Menu?.SingleOrDefault(x => x.Id == -selected.CategoryId)
            : null;
        // One linked token covers both catalog calls. It cancels when the window lifetime ends or
        // 20 seconds after this line, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var product = await original.Catalog.FindAsync(selected.Code, original.Installation, timeout.Token);
        // The item is refused if the code no longer resolves, now resolves to a different product
        // id, or fails the kiosk rules.
        if (product is null || product.Id != selected.Product.Id ||
            !KioskCatalogRules.Allowed(product, original.Installation))
            throw new InvalidOperationException("This item is no longer available.");
        var notes = new PosMenuNotes();
        if (_kioskSelectedMenu is not null)
        {
            // The loop walks from the selected menu up through its parents, then pops them so
            // Navigate sees the root first. For example, if menu 7 has parent 3 and menu 3's
            // Parent matches no menu, the notes get 3 and then 7.
            var chain = new Stack<PosMenu>();
            var current = _kioskSelectedMenu;
            var seen = new HashSet<int>();
            while (current is not null)
            {
                // The depth check runs before each push, so at most 17 menus are pushed; an 18th
                // level, or any repeated id, throws.
                if (!seen.Add(current.Id) || chain.Count > 16) throw new InvalidDataException("The menu configuration contains a cycle.");
                chain.Push(current);
                current = original.Installation.Menu?.FirstOrDefault(x => x.Id == current.Parent);
            }
            while (chain.TryPop(out var menu)) notes.Navigate(menu);
        }
        var modifiers = await original.Catalog.LoadModifiersAsync(product.Id, timeout.Token);
        var installation = original.Installation;
        // Any of these conditions means PrepareOriginalProduct may show register dialogs, which
        // are hidden behind the kiosk shell. The zero-price test looks only at the first
        // presentation.
        var requiresNativePrompt = modifiers.Groups.Count > 0 || product.AskQuantity || product.AskPrice ||
            product.Controlled || (installation.AskAge && product.MinimumAge > 0) ||
            (installation.AskZeroPrice && product.Presentations[0].Price == 0);
        if (requiresNativePrompt)
        {
            // The flag and the visibility swap bring the register root to the front so its dialogs
            // can be seen; QueueSourceLayout then lays it out on the dispatcher.
            _kioskPromptActive = true;
            _kioskShell!.Visibility = Visibility.Collapsed;
            _root.Visibility = Visibility.Visible;
            QueueSourceLayout();
        }
        try
        {
            // The quantity is clamped to 1..99, so 0.5 becomes 1 and 150 becomes 99. A null result
            // adds nothing to the cart.
            var prepared = await PrepareOriginalProduct(product, selected.Code, notes.Capture(null), null,
                Math.Clamp(quantity, 1m, 99m), false);
            if (prepared is not null) await _cart.AddPreparedAsync(prepared, false);
        }
        finally
        {
            // This runs even when preparation throws, so the kiosk shell comes back. The view is
            // not restored while the window is closing.
            if (requiresNativePrompt)
            {
                _kioskPromptActive = false;
                if (!_closing)
                {
                    _root.Visibility = Visibility.Hidden;
                    _kioskShell!.Visibility = Visibility.Visible;
                    _kioskShell.Focus();
                }
            }
        }
    }

    /// <summary>
    /// Pays for the current kiosk sale. Cash saves the order for a cashier to collect payment. Card
    /// prepares the sale with the tip, then charges the amount due.
    /// </summary>
    private async Task PayKioskAsync(KioskPaymentChoice choice, decimal tip)
    {
        if (choice == KioskPaymentChoice.Cash)
        {
            var set = await _cart.SaveKioskCashOrderAsync(tip, _lifetime.Token);
            // The customer sees the kiosk daily number when one is set; otherwise the origin
            // number is shown.
            var number = set.Snapshot.Header.KioskDailyNumber?.Display ??
                set.Origin.Number.ToString();
            await _kioskShell!.ShowCompletedAsync($"Order {number} is saved. Please pay a cashier.");
            return;
        }
        await _cart.PrepareKioskCardPaymentAsync(tip, _lifetime.Token);
        // Current is read after PrepareKioskCardPaymentAsync so that the amount includes the tip.
        // Abs turns a due of -12.50 into a charge of 12.50.
        var sale = _cart.Current;
        var amount = Math.Abs(DualPricing.Due(sale, TenderKind.Credit));
        // Each attempt gets a new Guid. The progress and cancel callbacks are queued on the
        // dispatcher, so shell updates run on the UI thread.
        var result = await _cart.PayJalreraAsync(
            Guid.NewGuid(), TenderKind.Credit, amount,
            sale.Header.SaleId, sale.Header.Revision,
            message => Dispatcher.BeginInvoke(() => _kioskShell?.SetBusy(true, message)),
            cancel => Dispatcher.BeginInvoke(() => _kioskShell?.SetPaymentCancel(cancel)),
            _lifetime.Token);
        // A null result shows no completion screen; the shell keeps whatever state the callbacks
        // last set.
        if (result is null) return;
        await _kioskShell!.ShowCompletedAsync("Payment approved. Your order is complete.");
    }

    private void UpdateKioskCart()
    {
        // The cart is bound only while the shell is visible and the cart is ready. Other calls do
        // nothing.
        if (_kioskShell?.IsVisible == true && _cart.Ready) _kioskShell.BindSale(_cart.Current, _cart.Lines);
    }

    private async void OpenKioskStaff()
    {
        var authority = _original?.Catalog;
        if (authority is null || _kioskShell is null) return;
        // The staff menu opens only after master authorization succeeds against the session
        // catalog.
        if (!await RequestMasterAuthorization("Staff menu", authority.AuthorizeMasterAsync)) return;
        _kioskShell.ShowStaffMenu();
    }

    private void ShowKiosk()
    {
        if (_kioskShell is null) return;
        // The native dialogs, the cart, and the cashier number are liabilities
        // on a public screen. This mode remains fully reversible when staff
        // close the Kiosk.
        _root.Visibility = Visibility.Hidden;
        _splash.Visibility = Visibility.Hidden; _loginPanel.Visibility = Visibility.Hidden;
        // The pre-kiosk window settings are saved only on the first entry. A repeated ShowKiosk
        // therefore cannot overwrite them with the kiosk's own borderless values.
        if (!_kioskWindowMode)
        {
            _kioskWindowMode = true;
            _windowStyleBeforeKiosk = WindowStyle;
            _windowStateBeforeKiosk = WindowState;
            _resizeModeBeforeKiosk = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        _kioskShell.Open(Ui.ReduceEffects);
        Title = "OblaRo Kiosk";
        UpdateKioskCart();
        StartKioskNetworkMonitor();
    }

    private void HideKiosk()
    {
        // The monitor is cancelled and disposed before the shell closes, so no queued refresh
        // targets a closed kiosk.
        _kioskNetworkLifetime?.Cancel();
        _kioskNetworkLifetime?.Dispose();
        _kioskNetworkLifetime = null;
        _kioskShell?.CloseKiosk();
        // The saved settings are restored only if ShowKiosk changed them, and the mode flag is
        // cleared so the next ShowKiosk saves them again.
        if (_kioskWindowMode)
        {
            _kioskWindowMode = false;
            WindowStyle = _windowStyleBeforeKiosk;
            ResizeMode = _resizeModeBeforeKiosk;
            WindowState = _windowStateBeforeKiosk;
        }
    }

    private void StartKioskNetworkMonitor()
    {
        // Any earlier monitor is stopped first, so repeated ShowKiosk calls keep a single polling
        // loop. The new token is also cancelled when the window lifetime ends.
        _kioskNetworkLifetime?.Cancel();
        _kioskNetworkLifetime?.Dispose();
        _kioskNetworkLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _kioskNetworkLifetime.Token;
        // The status is refreshed once at once, then every 10 seconds. Each refresh is queued to
        // the dispatcher, because the loop runs on a pool thread and SetNetwork touches the shell.
        RefreshKioskNetworkStatus();
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(10), token); }
                catch (OperationCanceledException) { break; }
                if (!token.IsCancellationRequested) Dispatcher.BeginInvoke(RefreshKioskNetworkStatus);
            }
        }, token);
    }

    /// <summary>
    /// Picks the fastest interface that is up and not loopback. It reports online when the OS says
    /// a network is available and such an interface exists. No remote host is contacted.
    /// </summary>
    private void RefreshKioskNetworkStatus()
    {
        if (_kioskShell is null) return;
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var active = interfaces
                .Where(x => x.OperationalStatus == OperationalStatus.Up &&
                    x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderByDescending(x => x.Speed)
                .FirstOrDefault();
            var hasInternet = NetworkInterface.GetIsNetworkAvailable() && active is not null;
            // Speed is in bits per second. 100_000_000 gives "100 Mbps link", 500_000 is raised to
            // "1 Mbps link", and 0 or less shows no speed text.
            var speed = active is null || active.Speed <= 0
                ? null
                : $"{Math.Max(1L, active.Speed / 1_000_000L)} Mbps link";
            _kioskShell.SetNetwork(hasInternet, speed);
        }
        catch { _kioskShell.SetNetwork(false, "Status unavailable"); }
    }

    private async void ShowKitchenDisplaySettings()
    {
        if (_modal || _working || !_cart.Ready) return;
        KitchenDisplayConnection? saved;
        // A cancelled read closes silently. Any other failure is logged and reported, and no card
        // opens.
        try { saved = await _cart.ReadKitchenDisplayConnectionAsync(); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _cart.RecordSaleFailure("kds.settings", ex, "Kitchen display settings could not be read.");
            Notice("Kitchen display settings could not be read. Review Events.");
            return;
        }
        // The guards are checked again because the state can change while the saved connection is
        // read.
        if (_modal || _working || _closing) return;
        var layout = new StackPanel { Margin = new Thickness(22) };
        layout.Children.Add(Ui.Text("Kitchen display connection", 25, true, "Ink"));
        var guidance = Ui.Text("Copy the address, Store ID and access key from the Windows KDS Settings. New orders use this destination. Pending orders keep their original destination.", 15, false, "Muted");
        guidance.TextWrapping = TextWrapping.Wrap; guidance.Margin = new Thickness(0, 10, 0, 16);
        layout.Children.Add(guidance);
        // A default local address is offered when nothing is saved yet.
        var address = ownedEditor(layout, "KDS address", saved?.Endpoint ?? "http://localhost:5198/");
        // The button's handler is left empty here; the real search handler is attached below, once
        // the card's helpers exist.
        var search = Ui.Button("Search", () => { }, "blue", null, 16);
        search.Margin = new Thickness(0, 0, 0, 12);
        layout.Children.Add(search);
        var choices = new ComboBox { MinHeight = 42, DisplayMemberPath = nameof(KitchenDiscoveredDisplay.DisplayName),
            Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
        layout.Children.Add(choices);
        var storeId = ownedEditor(layout, "Store ID", saved?.StoreId ?? "");
        layout.Children.Add(Ui.Text(saved is null ? "Access key" : "Access key (leave empty to keep the saved key)", 15, true, "Ink"));
        var key = new PasswordBox { FontSize = 19, MinHeight = 46, MaxLength = 256, Margin = new Thickness(0, 5, 0, 13) };
        layout.Children.Add(key);
        var feedback = Ui.Text(saved is null ? "Not connected. Orders are sent only after you save this connection." : "Configured. Delivery retries automatically while OblaRo is open.", 14, false, "Muted");
        feedback.TextWrapping = TextWrapping.Wrap; layout.Children.Add(feedback);
        // This placeholder is replaced by the closer returned from ShowEmbeddedCard. The lambdas
        // read the variable when invoked, so they get the real closer.
        Action close = () => { };
        // The grid is assigned before localModalSurface can run, since that only happens through a
        // button click.
        PosGrid actions = null!;
        // busy stops a second check from starting while one is running. searchLifetime is
        // cancelled when the card unloads, which stops discovery.
        var busy = false; var searchLifetime = new CancellationTokenSource();
        layout.Unloaded += (_, _) => searchLifetime.Cancel();
        // Disables the card's inputs, runs one network action under a 20-second timeout, turns
        // timeouts and errors into notices, and re-enables the inputs in the finally block.
        async Task run(Func<CancellationToken, Task> action)
        {
            if (busy) return;
            busy = true; localModalSurface(false); Notice("Checking the KitchenHub connection. No sale data is changed.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            try { await action(timeout.Token); }
            catch (OperationCanceledException) { Notice("KitchenHub did not respond in time. Check its address and service."); }
            catch (Exception ex) { _cart.RecordSaleFailure("kds.settings.save", ex, "KitchenHub connection could not be checked."); Notice("KitchenHub connection could not be checked. Your sale is unchanged."); }
            finally { busy = false; localModalSurface(true); }
        }
        // Setting SelectedIndex to 0 raises SelectionChanged, which copies the first location's
        // address and Store ID into the editors.
        void proposed(IReadOnlyList<KitchenDiscoveredDisplay> values)
        {
            choices.ItemsSource = values; choices.Visibility = values.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (values.Count > 0) { choices.SelectedIndex = 0; key.Focus(); }
            feedback.Text = values.Count > 0 ? $"{values.Count} KDS location(s) found. Choose the exact location for this cash drawer or counter." : "No KDS locations were returned by this address.";
        }
        choices.SelectionChanged += (_, _) =>
        {
            if (choices.SelectedItem is KitchenDiscoveredDisplay location) { address.Text = location.Endpoint; storeId.Text = location.StoreId; }
        };
        search.Click += async (_, _) =>
        {
            await run(async cancellation =>
            {
                // Discovery is bound to the card's lifetime, not to the timeout. A result that
                // arrives after the timeout is discarded and reported as no response.
                var values = await KitchenDiscovery.FindAsync(searchLifetime.Token);
                if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
                proposed(values);
            });
        };
        actions = Ui.Grid("52", "*,*,*", 8); actions.Margin = new Thickness(0, 15, 0, 0);
        Ui.Put(actions, Ui.Button("Test connection", async () => await run(async cancellation =>
        {
            // An empty key box reuses the saved key, or an empty key if nothing is saved. The test
            // only updates the feedback and proposals and stores nothing.
            var diagnostic = KitchenDisplayConnection.Create(address.Text, storeId.Text,
                string.IsNullOrWhiteSpace(key.Password) ? saved?.AccessKey ?? "" : key.Password);
            var result = await TestKitchenDisplayConnectionAsync(diagnostic, cancellation);
            feedback.Text = result.ProposedLocations.Count == 0
                ? "Connected. No location change is offered."
                : $"Connected. {result.ProposedLocations.Count} suggested destination(s) are ready below; nothing was saved.";
            if (result.ProposedLocations.Count > 0) proposed(result.ProposedLocations);
        }), "blue", null, 16), 0, 0);
        Ui.Put(actions, Ui.Button("Save", async () => await run(async cancellation =>
        {
            var current = saved;
            // The gateway is foreign when a connection is saved and the typed address, after
            // normalization, differs from the saved endpoint.
            var foreign = current is not null && !SameKitchenGateway(current, address.Text);
            var configured = KitchenDisplayConnection.Create(address.Text, storeId.Text,
                string.IsNullOrWhiteSpace(key.Password) ? saved?.AccessKey ?? "" : key.Password);
            var result = await TestKitchenDisplayConnectionAsync(configured, cancellation);
            // The display's own Store ID is adopted only when exactly one location is proposed and
            // no Store ID was saved before.
            if (result.ProposedLocations.Count == 1 && (current is null || string.IsNullOrWhiteSpace(current.StoreId)))
                configured = result.Location;
            var verified = foreign && MessageBox.Show(this,
                "KDS recognized a different gateway ID. Save only if this screen is the replacement device for this store. Existing orders keep their original destination, but new orders and KDS commands will use the new screen. Save?",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
            // Declining the warning returns without saving; run re-enables the card so the entry
            // can be corrected.
            if (foreign && !verified) return;
            await _cart.SaveKitchenDisplayConnectionAsync(configured);
            close();
            Notice("Saved. New orders will use this KDS destination.");
        }), "blue", null, 17), 0, 1);
        Ui.Put(actions, Ui.Button("Close", () => close(), "black", null, 17), 0, 2);
        layout.Children.Add(actions);
        if (saved is not null)
        {
            var unpair = Ui.Button("Disable new submissions", async () => await run(async cancellation =>
            {
                // Saving null disables new submissions. The card closes only after the save
                // succeeds.
                await _cart.SaveKitchenDisplayConnectionAsync(null);
                close(); Notice("KDS is disabled for new submissions. Existing pending orders keep their destination until KDS removes them.");
            }), "black", null, 15);
            unpair.Margin = new Thickness(0, 12, 0, 0);
            layout.Children.Add(unpair);
        }
        close = ShowEmbeddedCard(layout, 770);
        address.Focus();

        // Toggles every input and button on the card together, so no edit or second action can
        // start while a check is running.
        void localModalSurface(bool enabled)
        {
            address.IsEnabled = choices.IsEnabled = storeId.IsEnabled = key.IsEnabled =
                search.IsEnabled = actions.IsEnabled = enabled;
        }

        // Adds a label and a styled editor to the panel and returns the editor, so the handlers
        // can read its text later.
        TextBox ownedEditor(StackPanel panel, string label, string value)
        {
            panel.Children.Add(Ui.Text(label, 14, true, "Ink")); var editor = new TextBox { Text = value, MaxLength = 1024,
                FontSize = 19, MinHeight = 44, Margin = new Thickness(0, 6, 0, 13) };
            PaintEditor(editor); panel.Children.Add(editor); return editor;
        }
    }

    /// <summary>
    /// Asks the kitchen display at the connection's address for its identity with the
    /// connection's key. A display that reports another Store ID is offered as the one location
    /// to use, with the connection carrying that Store ID.
    /// </summary>
    private static async Task<(IReadOnlyList<KitchenDiscoveredDisplay> ProposedLocations, KitchenDisplayConnection Location)>
        TestKitchenDisplayConnectionAsync(KitchenDisplayConnection connection, CancellationToken cancellation)
    {
        using var client = new KitchenHttpClient(connection.Endpoint, connection.AccessKey);
        var health = await client.GetHealthAsync(cancellation);
        // The comparison is ordinal, so a Store ID that differs only in case counts as a different
        // location. Both the display name and the Store ID of the proposal come from the health
        // reply.
        if (string.Equals(health.StoreId, connection.StoreId, StringComparison.Ordinal))
            return (Array.Empty<KitchenDiscoveredDisplay>(), connection);
        return ([new KitchenDiscoveredDisplay(connection.Endpoint, health.StoreId, health.StoreId)],
            connection with { StoreId = health.StoreId });
    }

    private static bool SameKitchenGateway(KitchenDisplayConnection saved, string address) =>
        Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri)
        && string.Equals(saved.Endpoint, uri.AbsoluteUri.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);

    private void ShowKitchenHubMenu()
    {
        // While a BackOffice check is running, a second card is refused. The register stays usable
        // meanwhile.
        if (_modal || _working || !_cart.Ready || _original is null) return;
        if (_kitchenHubOpening) { Notice("BackOffice readiness is being checked. The register remains available."); return; }
        // The origin is stored per profile, keyed by source file path, fingerprint and station.
        var profile = BackOfficeOrigin.ProfileKey(_original.Source.FilePath, _original.Source.Fingerprint, _original.Station);
        Uri? oldOrigin = null;
        // If the saved origin cannot be read, the failure is logged and the card opens with an
        // empty address.
        try { oldOrigin = BackOfficeOrigin.Load(profile); }
        catch (Exception) { RecordKitchenHubIssue("settings", "The saved BackOffice origin could not be read. Enter it again."); }
        var layout = new StackPanel { Margin = new Thickness(20) };
        layout.Children.Add(Ui.Text("KitchenHub menu", 26, true, "Ink"));
        var guide = Ui.Text("Open BackOffice to review and send this store's A la carte menu. Sign in there with your own BackOffice account.", 15, false, "Muted");
        guide.TextWrapping = TextWrapping.Wrap; guide.Margin = new Thickness(0, 12, 0, 14); layout.Children.Add(guide);
        layout.Children.Add(Ui.Text("BackOffice origin", 14, true, "Ink"));
        // Only the scheme, host and port of the saved origin are shown.
        var address = new TextBox { Text = oldOrigin?.GetLeftPart(UriPartial.Authority) ?? "",
            MaxLength = 2048, FontSize = 19, MinHeight = 44, Margin = new Thickness(0, 6, 0, 6) };
        PaintEditor(address); layout.Children.Add(address);
        var note = Ui.Text("Use the address supplied by your administrator, without a page or credentials. It is saved only for this station profile.", 12, false, "Muted");
        note.TextWrapping = TextWrapping.Wrap; layout.Children.Add(note);
        var feedback = Ui.Text("", 13, false, "Muted");
        feedback.TextWrapping = TextWrapping.Wrap; feedback.Margin = new Thickness(0, 8, 0, 8); layout.Children.Add(feedback);
        Action close = () => { };
        var buttons = Ui.Grid("52", "*,*", 8);
        Ui.Put(buttons, Ui.Button("Open BackOffice", () =>
        {
            Uri origin;
            // A parse error is shown on the card, and the card stays open for correction.
            try { origin = BackOfficeOrigin.Parse(address.Text); }
            catch (ArgumentException ex) { feedback.Text = ex.Message; return; }
            // The flag is set before the unawaited call, so the check in ShowKitchenHubMenu
            // refuses a new card until OpenKitchenHubMenuAsync clears it.
            close(); _kitchenHubOpening = true;
            _ = OpenKitchenHubMenuAsync(profile, origin);
        }, "blue", null, 17), 0, 0);
        Ui.Put(buttons, Ui.Button("Cancel", () => close(), "red", null, 17), 0, 1);
        layout.Children.Add(buttons);
        close = ShowEmbeddedCard(layout, 720);
        address.Focus();
    }

    private async Task OpenKitchenHubMenuAsync(string profile, Uri origin)
    {
        try
        {
            Notice("Checking BackOffice readiness. The register remains available.");
            // Verification and saving run on a pool thread. The origin is saved only after it
            // verifies.
            await Task.Run(async () =>
            {
                await BackOfficeOrigin.VerifyAsync(origin, _lifetime.Token);
                BackOfficeOrigin.Save(profile, origin);
            }, _lifetime.Token);
            // Before launching, the code checks that the window is still open and visible and that
            // the session still maps to the same profile; otherwise it drops the result silently.
            if (_closing || !_root.IsVisible || _original is null ||
                BackOfficeOrigin.ProfileKey(_original.Source.FilePath, _original.Source.Fingerprint,
                _original.Station) != profile) return;
            // Shell execution hands the menu address to the system's default handler.
            Process.Start(new ProcessStartInfo(BackOfficeOrigin.MenuUri(origin).AbsoluteUri) { UseShellExecute = true });
            Notice("BackOffice opened. Sign in there and confirm the selected store before sending the menu.");
        }
        catch (OperationCanceledException)
        {
            if (!_closing) RecordKitchenHubIssue("readiness", "BackOffice did not respond in time. Check its address and try again.");
        }
        catch (Exception)
        {
            if (!_closing) RecordKitchenHubIssue("open", "BackOffice could not be opened or verified. Check its address and primary service. Your sale is unchanged.");
        }
        finally { _kitchenHubOpening = false; }
    }

    private void RecordKitchenHubIssue(string stage, string message)
    {
        // The stage is appended to the failure key, and the message is wrapped in an IOException
        // so the cart can log it like a sale failure.
        _cart.RecordSaleFailure("kitchenhub.backoffice-" + stage, new IOException(message), "No menu or configuration was sent to KitchenHub. Local checkout remains available.");
        Notice(message);
    }

    private void QueueSourceLayout()
    {
        // Repeated requests share one pending pass. Stale completions after
        // shutdown are ignored.
        if (_layoutQueued || _closing) return;
        _layoutQueued = true;
        // The flag is cleared first, so a layout request made during ApplySourceLayout can queue
        // another pass. The pass is skipped if the window is closing or not yet loaded.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _layoutQueued = false;
            if (!_closing && IsLoaded) ApplySourceLayout();
        });
    }
}
