using OblaRo.Core;
using OblaRo.Remote;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the synchronization dialog from the login panel. The shared _signingIn flag keeps it
    /// from running at the same time as a sign-in or an exit check, and it also blocks a second
    /// press while the first is still waiting.
    /// </summary>
    private async void OpenLoginSynchronization()
    {
        if (_signingIn || _loginPanel is null || !_loginPanel.IsVisible)
        {
            return;
        }

        var failed = false;
        _signingIn = true;
        _loginPanel.SetBusy(true, "Opening Synchronization…");
        try
        {
            // The linked source cancels when the window lifetime ends or after 15 seconds,
            // whichever comes first. That way a slow or missing connection file cannot leave the
            // panel busy forever.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var connection = await ReadLoginConnection(timeout.Token);
            // The await may finish after the window began closing or after the login panel was
            // hidden. Showing a modal dialog at that point would appear over a window that is
            // going away.
            if (_closing || !_loginPanel.IsVisible)
            {
                return;
            }

            // The busy state has to be cleared before ShowDialog. That call blocks here until the
            // dialog closes, and the panel would otherwise stay disabled behind it.
            _loginPanel.SetBusy(false);
            new LoginSynchronizationDialog(this, connection).ShowDialog();
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or FormatException or InvalidOperationException or
            ArgumentException or OperationCanceledException or System.Text.Json.JsonException or
            BadImageFormatException)
        {
            failed = true;
            // Once closing has begun, the login panel must not be touched.
            if (!_closing)
            {
                _loginPanel.SetBusy(false, "Synchronization settings are unavailable. Check Connection settings.");
            }
        }
        finally
        {
            _signingIn = false;
            // The error branch sets its own message through SetBusy(false, …). This call only
            // clears the busy state when the dialog path returned normally or returned early.
            if (!failed && !_closing && _loginPanel.IsVisible)
            {
                _loginPanel.SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Signs an employee in and opens Main. The steps keep a fixed order: read the connection,
    /// authenticate, open the sale journal, prepare products, then bind the session to the UI. Each
    /// await is followed by a check of _closing and the navigation token, because the window may
    /// close or the sign-in may be abandoned while it waits.
    /// </summary>
    private async void SignIn(string code)
    {
        if (_splash is null || _loginPanel is null || !_loginPanel.IsVisible || _signingIn || _closing)
        {
            return;
        }
        // This is cleared at the start so that a return-to-splash request left over from an
        // earlier attempt does not divert this one.
        _returnToSplash = false;
        _signingIn = true;
        _loginPanel.SetVerifying("Step 1 of 4 · Authenticating employee and POS access…");
        bool employeeAccepted = false;
        // The stage text names what was in progress. The catch block uses it in both the recovery
        // log and the message shown to the cashier.
        var stage = "opening the sale";
        try
        {
            using var navigation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // The navigation source is published so that other code can abandon this sign-in, for
            // example to return to the splash screen. The finally block clears the field before
            // the source is disposed.
            _signInCancellation = navigation;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(navigation.Token);
            // The 30-second limit applies only to reading the connection and authenticating. Later
            // steps use navigation.Token, so they have no timeout.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var connection = await ReadLoginConnection(timeout.Token);
            OriginalPosSession original;
            try
            {
                original = await OriginalPosSession.AuthenticateAsync(connection, code, timeout.Token);
            }
            catch (InvalidOperationException exception) when (exception.Message == "The employee key is not valid for POS access.")
            {
                // The repair is offered only when the database has no active employee with POS
                // access at all. A wrong key on a database that does have such employees is
                // rethrown as a normal failure.
                if (!await OriginalPosSession.EmployeeAccessMissingAsync(connection, timeout.Token))
                {
                    throw;
                }
                _loginPanel.SetBusy(false, "No active employee has POS access in this database.");
                if (MessageBox.Show(this, "No active employee can enter the POS.\n\nRepair local access now?\n\n" +
                    "Employee: USER\nKey: 123\nPOS: Enabled\nBack Office: Enabled\n\n" +
                    "Sales and existing employee records will not be deleted.", "Repair employee access",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                {
                    return;
                }
                _loginPanel.SetVerifying("Repairing USER with POS and Back Office access…");
                // A null result means employee access changed between the check and the create. In
                // that case the default key must not be assumed, so the cashier is asked for the
                // assigned key instead.
                if (await OriginalPosSession.CreateDefaultEmployeeAsync(connection, timeout.Token) is null)
                {
                    throw new InvalidOperationException("Employee access changed. Enter the assigned employee key.");
                }
                // The repaired employee is signed in with key 123, the same key the repair prompt
                // told the cashier about.
                original = await OriginalPosSession.AuthenticateAsync(connection, "123", timeout.Token);
            }
            // The key is dropped as soon as authentication finishes, so it is not held for the
            // rest of the long sign-in.
            code = "";
            navigation.Token.ThrowIfCancellationRequested();
            // Kiosk installations pass control to the kiosk front end unless WPF was forced.
            // employeeAccepted stays false on this path, and no Main UI is built.
            if (original.Installation.Kiosk && !((App)Application.Current).ForceWpf)
            {
                ((App)Application.Current).HandoffToKiosk();
                return;
            }
            // From this point any failure message tells the cashier that the key was accepted and
            // that saved data was kept.
            employeeAccepted = true;
            _loginPanel.SetBusy(true, $"Step 2 of 4 · {original.Cashier.Name} authenticated · Opening your sale…", 42);
            try
            {
                // Only CommercialJournalOpenException leads to the recovery prompt. Every other
                // failure goes to the outer catch.
                await _cart.InitializeAsync(original);
            }
            catch (CommercialJournalOpenException journal)
            {
                _loginPanel.SetBusy(false, "Your key was accepted. Choose how to repair the local journal.");
                var recovery = MessageBox.Show(this, "The local commercial journal could not be opened.\n\n" +
                    "Yes — Back up the current journal, create a clean one, and continue to Main.\n" +
                    "No — Open Connection settings to review the database paths in MSI.DAT.\n" +
                    "Cancel — Return to Login without changing files.", "Local journal recovery",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
                // Cancel returns to login without changing any files. No returns to login after
                // opening the connection editor, so the database paths can be corrected and
                // sign-in tried again.
                if (recovery == MessageBoxResult.Cancel)
                {
                    return;
                }
                if (recovery == MessageBoxResult.No)
                {
                    OpenConnectionEditor();
                    return;
                }
                _loginPanel.SetBusy(true, "Creating a clean local journal and continuing…", 48);
                try
                {
                    // The journal is recreated with the navigation token and no timeout, so
                    // recreating a large journal is not cut off by the 30-second limit. A null
                    // backup means there was no earlier journal to keep.
                    var backup = await RecreateCommercialJournalAsync(journal.JournalPath, navigation.Token);
                    _loginPanel.SetBusy(true, backup is null
                        ? "Clean local journal created · Continuing to Main…"
                        : "Previous journal backed up · Continuing to Main…", 52);
                    await _cart.InitializeAsync(original);
                }
                catch (Exception exception) when (exception is
                    IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                {
                    // These failures are logged and reported here, but they do not reach the outer
                    // catch. That keeps the journal-specific guidance in the message.
                    LocalRecoveryEvents.Record("commercial journal",
                        "The requested journal recreation could not be completed.", original.Station, null, exception);
                    _loginPanel.SetBusy(false, "The journal could not be recreated. Open Connection settings to review MSI.DAT and folder access.");
                    return;
                }
            }
            if (_closing)
            {
                return;
            }
            navigation.Token.ThrowIfCancellationRequested();
            stage = "preparing the product list";
            _loginPanel.SetBusy(true, "Step 3 of 4 · Loading products, prices and departments…", 72);
            // A false result does not stop sign-in. Main opens anyway, and loading the product
            // records is retried in the background once Main is shown.
            bool initialProductsReady = await PrepareInitialProductRecords(original, navigation.Token);
            if (_closing)
            {
                return;
            }
            navigation.Token.ThrowIfCancellationRequested();
            stage = "opening Main";
            // Session state and header text are set only after every fallible preload step has
            // succeeded. A failed sign-in therefore does not leave a half-bound session in the UI.
            _catalogRendered = false;
            _original = original;
            _stationText.Text = original.Station.ToString("00");
            _cashierText.Text = original.Cashier.Name;
            // The branding name may be missing or may span several lines. Line breaks and tabs
            // become spaces, so the header stays on one line.
            _companyText.Text = (original.Installation.ReceiptFormat.Branding?.Name ?? "").ReplaceLineEndings(" ")
                .Replace('\t', ' ').Trim();
            ApplySessionAppearance(original);
            RefreshOriginalMenus();
            ApplyTenderVisibility();
            StartOriginalDevices(original);
            RefreshSaleProjection();
            UpdateCart();
            RefreshSynchronizationIndicator();
            if (original.Installation.Restaurant)
            {
                _loginPanel.SetBusy(true, "Step 4 of 4 · Preparing the restaurant workspace…", 90);
                await InitializeRestaurantAsync();
            }
            // The restaurant setup can take a while. Both checks run once more before the login is
            // hidden and Main becomes visible.
            navigation.Token.ThrowIfCancellationRequested();
            if (_closing)
            {
                return;
            }
            _splash.Visibility = Visibility.Collapsed;
            _loginPanel.Visibility = Visibility.Collapsed;
            _root.Visibility = Visibility.Visible;
            Title = "OblaRo";
            QueueSourceLayout();
            ShowMain();
            _scan.Focus();
            if (!initialProductsReady)
            {
                RetryInitialProductRecordsInBackground(original);
            }
            // The opened sale may already be settled, for example after an interrupted checkout.
            // In that case Main is locked and the completed sale is shown instead of being left
            // open for editing.
            if (_cart.Settled)
            {
                Lock();
                Complete(CompletedSale.Read(_cart.Current));
            }
        }
        catch (Exception exception)
        {
            // The station number is taken from the header text, so it is from the previous session
            // or 0 if it cannot be parsed. This value is only used for logging.
            int.TryParse(_stationText.Text, out var recoveryStation);
            LocalRecoveryEvents.Record("sign in", $"Failure while {stage}: {exception.Message}",
                recoveryStation, null, exception);
            if (!_closing && !_returnToSplash)
            {
                // The message of InvalidOperationException, FormatException and
                // SaleConflictException is shown to the cashier as it is. Cancellations count as a
                // timeout, even when they came from navigation and not from the 30-second limit.
                _loginPanel.SetBusy(false, exception is InvalidOperationException or FormatException
                    or SaleConflictException ? exception.Message :
                    exception is OperationCanceledException ? "Sign-in timed out. Check the selected installation and connection." :
                    employeeAccepted ? "Your key was accepted, but OblaRo could not finish " +
                        $"{stage}. Your saved data was preserved."
                    : "The installation could not be opened. Verify the original connection and local data access.");
            }
        }
        finally
        {
            _signingIn = false;
            _signInCancellation = null;
            code = "";
            // A return-to-splash request takes priority over the error message. The login panel is
            // reset so that no key or status text remains.
            if (!_closing && _returnToSplash)
            {
                _returnToSplash = false;
                _loginPanel.Reset();
                ShowSplash();
            }
            else if (!_closing && _root.IsVisible)
            {
                _loginPanel.SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Closes the application only after the entered key is authorized for exit. It shares the
    /// sign-in guard and the cancellation field, so the two operations cannot overlap.
    /// </summary>
    private async void ExitWithKey(string code)
    {
        if (_closing || _signingIn || _loginPanel is null || !_loginPanel.IsVisible)
        {
            return;
        }
        _returnToSplash = false;
        _signingIn = true;
        _loginPanel.SetBusy(true, "Checking exit access…");
        try
        {
            using var navigation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _signInCancellation = navigation;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(navigation.Token);
            // The limit of 12 seconds covers both reading the connection and the exit
            // authorization.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            var connection = await ReadLoginConnection(timeout.Token);
            var allowed = await connection.AuthorizeExitAsync(code, timeout.Token);
            code = "";
            navigation.Token.ThrowIfCancellationRequested();
            if (_closing || !_loginPanel.IsVisible)
            {
                return;
            }
            if (!allowed)
            {
                _loginPanel.SetBusy(false, "Access denied. Check your employee key and press Exit again.");
                return;
            }
            // The flag is cleared before Close, so the close handling does not see an operation
            // still in progress.
            _signingIn = false;
            Close();
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or FormatException or InvalidOperationException or
            ArgumentException or OperationCanceledException or System.Text.Json.JsonException or
            BadImageFormatException)
        {
            if (!_closing && !_returnToSplash)
            {
                _loginPanel.SetBusy(false, "Cannot verify exit access. Check the connection and try again.");
            }
        }
        finally
        {
            code = "";
            _signingIn = false;
            _signInCancellation = null;
            if (!_closing && _returnToSplash)
            {
                _returnToSplash = false;
                _loginPanel.Reset();
                ShowSplash();
            }
        }
    }

    /// <summary>
    /// Moves the journal that could not be opened, with its SQLite side files, to a backup beside
    /// it (journal.backup-yyyyMMdd-HHmmssfff-xxxxxx), so the next open creates a clean journal.
    /// Returns the backup path, or null when there was no journal file to keep.
    /// </summary>
    private static Task<string?> RecreateCommercialJournalAsync(string journalPath, CancellationToken cancellation) => Task.Run(() =>
    {
        cancellation.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(journalPath);
        if (!File.Exists(full)) return null;
        var backup = full + ".backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")[..6];
        File.Move(full, backup);
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
            if (File.Exists(full + suffix)) File.Move(full + suffix, backup + suffix);
        return (string?)backup;
    }, cancellation);

    private void ApplySessionAppearance(OriginalPosSession original)
    {
        AppearancePanelSelection? selected = null;
        // An unreadable saved appearance leaves the one applied at start-up.
        try { selected = PracticeAppearanceStore.Read(original.Identity); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidDataException or System.Text.Json.JsonException) { }
        if (selected is not null) ApplyPracticeAppearance(original, selected);
    }

    /// <summary>
    /// Every login action reads the connection file again and restarts background synchronization
    /// with it. The most recent result is cached in _loginConnection.
    /// </summary>
    private async Task<OriginalLoginConnection> ReadLoginConnection(CancellationToken cancellation)
    {
        var connection = await OriginalLoginConnection.ReadAsync(_msiPath, cancellation);
        StartSynchronizationInBackground(connection);
        return _loginConnection = connection;
    }

    /// <summary>
    /// Builds the scan entry. The text box's template is replaced by a bare content host, so it has
    /// no chrome of its own. The surrounding Border draws the underline, and a second Border on top
    /// flashes in the accent color each time the text changes.
    /// </summary>
    private FrameworkElement BuildMainEntry()
    {
        _scan.Margin = new Thickness();
        _scan.Padding = new Thickness(8, 0, 8, 2);
        _scan.BorderThickness = new Thickness();
        _scan.Background = Brushes.Transparent;
        _scan.FontFamily = Ui.OriginalFont;
        _scan.FontWeight = FontWeights.SemiBold;
        _scan.TextAlignment = TextAlignment.Right;
        _scan.VerticalContentAlignment = VerticalAlignment.Center;
        _scan.SetResourceReference(Control.ForegroundProperty, "Muted");
        AutomationProperties.SetName(_scan, "Scan or enter an item code");
        // The part name PART_ContentHost is required. Without it the TextBox template has nowhere
        // to render the text being edited.
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        _scan.Template = new ControlTemplate(typeof(TextBox)) { VisualTree = host };
        var line = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 2),
            CornerRadius = new CornerRadius(6),
            Child = _scan
        };
        line.SetResourceReference(Border.BackgroundProperty, "Panel");
        line.SetResourceReference(Border.BorderBrushProperty, "Selection");
        var pulse = new Border
        {
            BorderThickness = line.BorderThickness,
            CornerRadius = line.CornerRadius,
            Opacity = 0,
            IsHitTestVisible = false
        };
        pulse.SetResourceReference(Border.BorderBrushProperty, "Accent");
        var shell = new Grid { Margin = new Thickness(1) };
        shell.Children.Add(line);
        shell.Children.Add(pulse);
        _scan.TextChanged += (_, _) =>
        {
            // Any running flash is stopped first. Fast scanner input then restarts the flash and
            // does not stack animations.
            pulse.BeginAnimation(OpacityProperty, null);
            pulse.Opacity = 0;
            if (_scan.Text.Length == 0 || !Ui.MotionEnabled)
            {
                return;
            }
            // FillBehavior.Stop lets opacity return to the local value of 0 when the animation
            // ends.
            pulse.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(360))
            {
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        };
        return shell;
    }

#if false // Another version of ShowEwicBalance (EwicBalanceClient); MainWindow.BalanceAndHoldRecall.xaml.cs holds the current one.
    /// <summary>
    /// Shows eWIC benefit balances in an embedded card. Closing the card or pressing Cancel cancels
    /// the query through the linked lifetime source.
    /// </summary>
    private void ShowEwicBalance()
    {
        if (_modal || _working || !_cart.Ready)
        {
            return;
        }
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var closed = false;
        var done = false;
        var panel = Ui.Grid("Auto,Auto,*,Auto", "*", 0, 10);
        panel.Margin = new Thickness(22);
        // The card height follows the window height, held between 420 and 760. For example, a
        // window 900 high gives 760 and a window 450 high gives 420.
        panel.Height = Math.Max(420, Math.Min(760, ActualHeight - 70));
        Ui.Put(panel, Ui.Text("eWIC · Benefit balance", 27, true, "Ink"), 0, 0);
        var status = Ui.Text("Connecting…", 17, false, "Muted");
        status.TextWrapping = TextWrapping.Wrap;
        Ui.Put(panel, status, 1, 0);
        var rows = new StackPanel();
        Ui.Put(panel, new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly
        }, 2, 0);
        var close = new Action(() => { });
        // close is still the no-op placeholder at this point. The lambda reads the variable when
        // it runs, so it calls the card closer assigned further down.
        var cancel = Ui.Button("Cancel", new Action(() => { lifetime.Cancel(); close(); done = true; }), "red", null, 19);
        cancel.Height = 55;
        Ui.Put(panel, cancel, 3, 0);
        close = ShowEmbeddedCard(panel, 870, () => { lifetime.Cancel(); }
            , true);
        cancel.Focus();
        _ = LoadAsync();

        async Task LoadAsync()
        {
            try
            {
                var session = _original ?? throw new InvalidOperationException("The sale session is not available.");
                var snapshot = await EwicBalanceClient.QueryAsync(session.Ewic, lifetime.Token);
                // The query runs on a background continuation. The UI is updated only through the
                // Dispatcher, and only while it is still running.
                if (Dispatcher.HasShutdownStarted || closed)
                {
                    return;
                }
                Dispatcher.Invoke(() =>
                {
                    status.Text = snapshot.Source switch
                    {
                        EwicBalanceSource.PosNet => $"PosNet reply received · {DateTime.Now:t}",
                        EwicBalanceSource.Bundled => $"Bundled eWIC Service demo · {DateTime.Now:t}",
                        EwicBalanceSource.Sample => $"Offline simulator data · {DateTime.Now:t}",
                        _ => snapshot.Message is null ? $"Updated {DateTime.Now:t}" : snapshot.Message
                    };
                    rows.Children.Clear();
                    // A message with no balances is shown as a warning row in place of an empty
                    // list.
                    if (snapshot.Balances.Count == 0 && snapshot.Message is not null)
                    {
                        rows.Children.Add(new Border
                        {
                            Height = 72,
                            Child = Ui.Text(snapshot.Message, 20, true, "Warn")
                        });
                    }
                    else
                    {
                        foreach (var balance in snapshot.Balances)
                        {
                            rows.Children.Add(new Border
                            {
                                Height = 56,
                                SnapsToDevicePixels = true,
                                Child = Ui.Grid(null, "3*,3*,3*", 0, 0, Ui.Text(balance.Name, 21, true, "Ink"),
                                    Ui.Text(balance.AmountCents == 0 ? "$0.00" : Ui.Money(balance.AmountCents),
                                        21, true, balance.AmountCents == 0 ? "Red" : "Accent"),
                                    Ui.Text(balance.CurrentAmountCents is null ? "Not reported" : Ui.Money(balance.CurrentAmountCents.Value),
                                        18, false,
                                        balance.CurrentAmountCents == 0 || balance.CurrentAmountCents is null ? "Muted" : "Ink",
                                        column: 2)),
                                Background = ((SolidColorBrush)FindResource("Panel")).Clone(),
                                BorderBrush = ((SolidColorBrush)FindResource("Border")).Clone(),
                                BorderThickness = new Thickness(0, 0, 0, 1),
                                Padding = new Thickness(10, 0, 10, 0)
                            });
                        }
                    }
                    cancel.Content = "Close";
                    done = true;
                });
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested || closed)
            {
            }
        }
    }
#endif

    /// <summary>
    /// Suspends the current sale under a name. The sale is captured before the name prompt, so a
    /// change made while the prompt is open causes a SaleConflictException instead of suspending a
    /// different sale.
    /// </summary>
    private async void ShowHeldSales()
    {
        if (_modal || _working || !_cart.Ready)
        {
            return;
        }
#if false // The suspend-only flow of another version; ShowHoldRecallAsync (MainWindow.BalanceAndHoldRecall.xaml.cs) suspends or recalls.
        var original = _original;
        var before = _cart.Current;
        await RunSaleCommand(async () =>
        {
            var hold = await ReadHoldName();
            if (!hold.Accepted)
            {
                return;
            }
            if (original is null || !before.Equals(_cart.Current))
            {
                throw new SaleConflictException();
            }
            await _cart.Suspend(hold.Name);
        }, false, false);
#else
        await RunSaleCommand(ShowHoldRecallAsync, false, false);
#endif
    }

#if false // Another version of ReadHoldName/ChooseHeldSale (HoldName(name, accepted)); MainWindow.BalanceAndHoldRecall.xaml.cs holds the current ones.
    /// <summary>
    /// Asks for the name of a held sale. The result is sent once through TrySetResult, so a later
    /// click, an Enter press or the card closing has no effect. Suspend may be pressed with an
    /// empty name, but Enter only accepts a name that is not empty.
    /// </summary>
    private Task<HoldName> ReadHoldName()
    {
        var answer = new TaskCompletionSource<HoldName>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Text("Suspend Sale", 28, true, "Ink"));
        var intro = Ui.Text("Save the items and continue with the next customer.", 17, false, "Muted");
        intro.Margin = new Thickness(0, 14, 0, 14);
        panel.Children.Add(intro);
        var name = new TextBox { MaxLength = 40, FontSize = 23, MinHeight = 48 };
        AutomationProperties.SetName(name, "Customer or sale name");
        panel.Children.Add(name);
        var message = Ui.Text("Saved on this station for the current cashier.", 14, false, "Muted");
        message.Margin = new Thickness(0, 14, 0, 14);
        panel.Children.Add(message);
        var keyboard = Ui.Grid("*,*,*,*,*", "*,*,*,*,*,*,*,*,*,*", 5, 5);
        keyboard.Height = 270;
        keyboard.Visibility = Visibility.Collapsed;
        var toggle = Ui.Button("Keyboard", () => keyboard.Visibility = keyboard.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible, "blue", null, 17);
        toggle.Height = 50;
        panel.Children.Add(toggle);
        keyboard.Margin = new Thickness(0, 14, 0, 0);
        // There are 40 keys laid out 10 per row, so they fill rows 0 to 3. Row 4 holds the Clear,
        // Space and Delete buttons.
        const string keys = "1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM,. ";
        for (int i = 0; i < keys.Length; i++)
        {
            var key = keys[i].ToString();
            Ui.Put(keyboard, Ui.Button(key == " " ? "␣" : key, () => AppendText(name, key), "slate", null, 17),
                i / 10, i % 10);
        }
        Ui.Put(keyboard, Ui.Button("Clear", () => name.Text = "", "red", null, 17), 4, 0, 1, 3);
        Ui.Put(keyboard, Ui.Button("Space", () => name.Text += " ", "slate", null, 17), 4, 3, 1, 4);
        Ui.Put(keyboard, Ui.Button("Delete", () => RemoveText(name), "purple", null, 17), 4, 7, 1, 3);
        panel.Children.Add(keyboard);
        var close = new Action(() => { });
        var actions = Ui.Grid("50", "*,*,*", 8);
        actions.Margin = new Thickness(0, 14, 0, 0);
        Ui.Put(actions, Ui.Button("Auto Generate", UseTimestampName, "gold", null, 17), 0, 0);
        Ui.Put(actions, Ui.Button("Suspend", () => { answer.TrySetResult(new HoldName(name.Text, true)); close(); }, "green", null, 17), 0, 1);
        Ui.Put(actions, Ui.Button("Cancel", () => { answer.TrySetResult(new HoldName("", false)); close(); }, "red", null, 17), 0, 2);
        panel.Children.Add(actions);
        name.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && name.Text.Length > 0)
            {
                answer.TrySetResult(new HoldName(name.Text, true));
                close();
                e.Handled = true;
            }
        };
        close = ShowEmbeddedCard(panel, 780, () => answer.TrySetResult(new HoldName("", false)), true);
        name.Focus();
        return answer.Task;
    }

    /// <summary>
    /// Lets the cashier choose a held sale. The list reloads with every search keystroke and shows
    /// only holds that have a matching reservation in the cashier's current till session.
    /// </summary>
    private async Task<SuspendedSale?> ChooseHeldSale()
    {
        var answer = new TaskCompletionSource<SuspendedSale?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = Ui.Grid("Auto,Auto,*,Auto", "*", 0, 13);
        panel.Margin = new Thickness(24);
        panel.Height = 572;
        Ui.Put(panel, Ui.Text("Recall Sale", 28, true, "Ink"), 0, 0);
        var search = new TextBox { FontSize = 21, MinHeight = 46 };
        AutomationProperties.SetName(search, "Find by name or reference");
        Ui.Put(panel, search, 1, 0);
        var list = new ListBox
        {
            Background = Ui.Brush("#00000000"),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Visible);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetPanningMode(list, PanningMode.VerticalOnly);
        var empty = Ui.Text("Reading suspended sales…", 21, false, "Muted");
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        empty.VerticalAlignment = VerticalAlignment.Center;
        var lists = new Grid { MinHeight = 250 };
        lists.Children.Add(list);
        lists.Children.Add(empty);
        Ui.Put(panel, lists, 2, 0);
        var sales = Array.Empty<SuspendedSale>();
        var closed = false;
        var ticketBusy = false;
        var close = new Action(() => { });
        var choose = Ui.Button("Recall", () => Choose(), "green", null, 19);
        choose.IsEnabled = false;
        choose.Opacity = .45;
        var cancel = Ui.Button("Cancel", () => { answer.TrySetResult(null); close(); }, "red", null, 19);
        Button? ticket = null;
        ticket = Ui.Button("View ticket", () => _ = ViewTicket(), "blue", "receipt", 18);
        ticket.IsEnabled = false;
        var actions = Ui.Grid("56", "*,*,*", 10);
        Ui.Put(actions, choose, 0, 0);
        Ui.Put(actions, ticket, 0, 1);
        Ui.Put(actions, cancel, 0, 2);
        Ui.Put(panel, actions, 3, 0);
        list.SelectionChanged += (_, _) => UpdateSelection();
        search.TextChanged += (_, _) => _ = LoadAsync();
        void Choose()
        {
            // sales must line up index for index with the list items. LoadAsync refills both
            // together.
            answer.TrySetResult(list.SelectedIndex is < 0 ? null : sales[list.SelectedIndex]);
            close();
        }
        close = ShowEmbeddedCard(panel, 710, () => answer.TrySetResult(null), true);
        search.Focus();
        _ = LoadAsync();
        return await answer.Task;

        void UpdateSelection()
        {
            var selected = list.SelectedIndex >= 0;
            choose.IsEnabled = selected;
            if (ticket is not null)
            {
                ticket.IsEnabled = selected;
            }
            choose.Opacity = selected ? 1 : .45;
        }

        async Task LoadAsync()
        {
            try
            {
                var session = _original ?? throw new InvalidOperationException("The station session is not open.");
                var tills = TillStore.ForSession(session);
                var sessions = tills is null ? null : await tills.ReadSessionsAsync(_lifetime.Token);
                var record = tills is null || sessions is null ? null : await tills.ReadAsync(session.Station, session.Cashier.Number);
                var now = OblaRo.Core.Tills.RoundMinutes(DateTimeOffset.Now);
                // A till record that holds a session ID picks that session. Otherwise the session
                // is the one open now for this station and cashier, with the time rounded to
                // minutes.
                var current = sessions?.FirstOrDefault(item =>
                    record?.SessionId is { Length: > 0 } id
                        ? item.Id == id
                        : item.Station == session.Station && item.Cashier == session.Cashier.Number &&
                            item.OpenedAt <= now && (!item.ClosedAt.HasValue || item.ClosedAt.Value > now));
                var reservations = current is null
                    ? Array.Empty<TillTransaction>()
                    : await tills!.ReadTransactionsAsync(_lifetime.Token, current.Id);
                var held = await new SuspendedSaleStorage(session.Installation.SalesDirectory,
                    session.Station, session.Installation.DeviceId).ReadAllAsync(search.Text, _lifetime.Token);
                // Without a till record, every hold is shown. With a till record, holds are
                // matched to reservations by hold ID and station key.
                sales = held.Where(item => record is null || reservations.Any(reservation =>
                    string.Equals(reservation.HoldId, item.Hold.Id, StringComparison.Ordinal) &&
                        string.Equals(reservation.StationKey, item.Hold.StationKey, StringComparison.Ordinal)))
                    .ToArray();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Read failures produce an empty list. Only a cancellation is allowed to escape.
                sales = Array.Empty<SuspendedSale>();
            }
            if (Dispatcher.HasShutdownStarted || closed)
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                list.Items.Clear();
                foreach (var sale in sales)
                {
                    list.Items.Add(new Grid
                    {
                        MinHeight = 64,
                        Background = Brushes.Transparent,
                        Children =
                        {
                            Ui.Grid("*,*,Auto", "2*,*,*", 0, 0,
                                Ui.Text(sale.Hold.Name, 20, true),
                                Ui.Text(sale.Hold.CreatedAt.ToString("MMM d, h:mm tt"), 16, false, "Muted", column: 1),
                                Ui.Text($"{sale.Hold.Items.Sum(item => item.QuantityMilli) / 1000m:0.###} item{(sale.Hold.Items.Sum(item => item.QuantityMilli) == 1000 ? "" : "s")}    {MoneyParser.Format(sale.Hold.TotalCents)}",
                                    17, true, column: 2))
                        }
                    });
                }
                empty.Visibility = sales.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                list.SelectedIndex = sales.Length == 0 ? -1 : 0;
                UpdateSelection();
            });
        }

        async Task ViewTicket()
        {
            // The busy flag and the bounds check stop double clicks and stale selections after the
            // list is refilled.
            if (ticketBusy || list.SelectedIndex < 0 || list.SelectedIndex >= sales.Length)
            {
                return;
            }
            ticketBusy = true;
            try
            {
                var selected = sales[list.SelectedIndex];
                var session = _original ?? throw new InvalidOperationException("The station session is not open.");
                // The sale is read again by its ID, so the ticket reflects what is stored now and
                // not the list snapshot.
                var current = await new SuspendedSaleStorage(session.Installation.SalesDirectory,
                    session.Station, session.Installation.DeviceId).ReadCurrentAsync(selected.Id, _lifetime.Token);
                if (current is null)
                {
                    throw new InvalidOperationException("This saved sale is no longer available.");
                }
                await ShowHeldTicket(current);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException
                or FormatException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, exception.Message, "Saved sale", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                ticketBusy = false;
            }
        }
    }

    /// <summary>
    /// Shows a read-only ticket for a held sale. Validate runs first, so a ticket that does not
    /// pass validation never reaches the screen.
    /// </summary>
    private Task ShowHeldTicket(SuspendedSaleTicket ticket)
    {
        ticket.Validate();
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = Ui.Grid("Auto,52,*,Auto", "*", 0, 12);
        panel.Margin = new Thickness(24);
        panel.Height = 650;
        Ui.Put(panel, Ui.Text("Suspended sale · " + ticket.Hold.Name, 26, true, "Ink"), 0, 0);
        var report = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 16,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = ReceiptPaper.DisplayText(ticket.Format())
        };
        Ui.Put(panel, report, 2, 0);
        Button? print = null;
        var actions = Ui.Grid("52", "*,*", 10);
        Ui.Put(actions, Ui.Button("Sale ticket", () => Preview(MainReportKind.Ticket), "blue", "receipt", 17), 0, 0);
        Ui.Put(actions, Ui.Button("Kitchen", () => Preview(MainReportKind.Kitchen), "purple", null, 17), 0, 1);
        Ui.Put(panel, actions, 1, 0);
        var close = new Action(() => { });
        var bottom = new StackPanel();
        print = Ui.Button("Print receipt", () => { }, "green", "receipt", 18);
        print.Height = 55;
        print.IsEnabled = false;
        AutomationProperties.SetHelpText(print, "Print the selected saved order.");
        bottom.Children.Add(print);
        var close_button = Ui.Button("Close", () => { close(); return; }, "slate", null, 18);
        close_button.Height = 55;
        close_button.Margin = new Thickness(0, 8, 0, 0);
        bottom.Children.Add(close_button);
        Ui.Put(panel, bottom, 3, 0);
        close = ShowEmbeddedCard(panel, 790, () => { close(); answer.TrySetResult(true); }, true);
        close_button.Focus();
        return answer.Task;
    }
#endif
}
