/*
 * Builds the register's modal screens: a numeric keypad that resolves a task with the typed
 * amount, a two-page options menu that maps each tile to a command, a small about card, and the
 * flow that opens, extends or saves original orders. ReadNumber feeds a PosNumericBuffer from both
 * the pad buttons and a preview key handler. Its TaskCompletionSource is settled only by the first
 * Settle call, which stops the timer, detaches the handler and closes the card. ShowOptions
 * rebuilds its tile grid on every page switch or window resize, and closes itself before running
 * the chosen command. The order methods return early while another modal or command is busy, and
 * they run each cart read inside RunSaleCommand with a 15-second limit.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Shows a keypad card and returns a task the caller awaits. The task completes with the
    /// accepted value, or with null when Exit, Escape, the timeout or the host card's cancel
    /// callback ends the entry.
    /// </summary>
    private Task<decimal?> ReadNumber(string title, PosNumericMode mode, string product = "", decimal previous = 0, decimal minimum = 0, bool allowZero = false, decimal maximum = 99999.99m, bool adding = false, bool rightSide = false)
    {
        // Continuations run asynchronously, so code awaiting this task does not resume inside
        // Settle before the timer is stopped, the key handler is removed and the card is closed.
        var result = new TaskCompletionSource<decimal?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var buffer = new PosNumericBuffer(mode);
        bool replace;
        // In Quantity mode one '1' key press is already in the buffer before the display is first
        // filled from buffer.Display.
        if (replace = mode == PosNumericMode.Quantity) buffer.KeyPress('1');      // classic fresh quantity entry
        var percent = mode == PosNumericMode.Percentage;
        var coupon = mode == PosNumericMode.Coupon;
        // Percentage and coupon entries treat Exit and zero as removal: the Exit button gets a
        // text caption, and Submit lets zero through even when allowZero is false.
        var clearsOnExit = percent || coupon;
        var monetary = mode is PosNumericMode.Price or PosNumericMode.Payment;
        var price = mode == PosNumericMode.Price;
        // The compact layout is chosen when the window is at most 820 high or 1100 wide; for
        // example 1024x768 is compact and 1280x900 is not.
        var compact = ActualHeight <= 820 || ActualWidth <= 1100;
        // The six rows are title bar, product, current value, entry display, hint line and keypad;
        // compact mode shrinks the display row from 70 to 48 and the pad from 340 to 200.
        var body = Ui.Grid(compact ? "Auto,Auto,Auto,48,Auto,200" : "Auto,Auto,Auto,70,Auto,340", "*", 0, compact ? 5 : 12);
        body.Margin = new Thickness(compact ? 8 : 24);
        body.Focusable = true;
        var head = Ui.Grid("Auto", compact ? (clearsOnExit ? "*,60" : "*,40") : "*,58", compact ? 6 : 10, -1);
        Ui.Put(head, Ui.Text(title, compact ? 20 : 27, true, "Ink"), 0, 0);
        Ui.Put(body, head, 0, 0);
        DispatcherTimer? timer = null;
        KeyEventHandler? input = null;
        // Replaced by the host card's closer once the card is shown; the no-op default keeps
        // Settle callable before then.
        Action close = () => { };
        var exit = Ui.Button(clearsOnExit ? "Exit" : "×", () => Settle(null), "red", null, clearsOnExit ? 16 : 26);
        PaymentVisuals.SingleLineCaption(exit);
        exit.Height = compact ? 36 : 48;
        // When adding, the Exit button is collapsed except in Price mode, which leaves Escape, the
        // timer or the host's cancel as the ways out.
        exit.Visibility = !adding || price ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(exit, clearsOnExit ? "Exit and remove value" : "Cancel");
        Ui.Put(head, exit, 0, 1);
        var productText = Ui.Text(product, compact ? 15 : 21, true, "Muted");
        productText.TextAlignment = TextAlignment.Center;
        Ui.Put(body, productText, 1, 0);
        // Percent values show as whole numbers followed by %, and all other values show two
        // decimals in invariant culture, so 7.5 reads 7.50 whatever the system locale.
        var previousText = Ui.Text((monetary ? "Current amount: $" : price ? "Current price: $" : coupon ? "Current coupon: $" : clearsOnExit ? "Current discount: " : mode == PosNumericMode.ScaleValue ? "Current weight (lb): " : "Current quantity: ") + previous.ToString(percent ? "0" : "0.00", CultureInfo.InvariantCulture) + (percent ? "%" : ""), compact ? 13 : 18, false, "Muted");
        previousText.TextAlignment = TextAlignment.Center;
        Ui.Put(body, previousText, 2, 0);
        var display = new TextBox
        {
            Text = buffer.Display,
            IsReadOnly = true,
            FontFamily = Ui.OriginalFont,
            FontSize = compact ? 25 : 36,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MinHeight = compact ? 48 : 70,
            IsReadOnlyCaretVisible = false,
            IsTabStop = false
        };
        AutomationProperties.SetName(display, monetary ? "Cash amount" : price ? "New price" : coupon ? "Coupon amount" : clearsOnExit ? "Discount percentage" : mode == PosNumericMode.ScaleValue ? "New weight" : "New quantity");
        // The input method is turned off so typed keys reach the preview handler as raw keys
        // rather than as composed text.
        InputMethod.SetIsInputMethodEnabled(display, false);
        var displayBox = Ui.Card(display, 10);
        Ui.Put(body, displayBox, 3, 0);
        var feedback = Ui.Text(mode == PosNumericMode.Quantity ? "CHANGE QUANTITY?" : coupon ? "COUPON OFF $$$? · 0 or Exit removes it" : clearsOnExit ? "PERCENT DISCOUNT? · 0 or Exit removes it" : "Enter digits · two decimal places", compact ? 13 : 15, false, "Muted");
        feedback.TextAlignment = TextAlignment.Center;
        Ui.Put(body, feedback, 4, 0);
        var pad = Ui.Grid("*,*,*,*", "*,*,*,*", compact ? 5 : 8, -1);
        // Digits fill a 3x3 block top-down like a calculator: index 4 ('5') lands at row 4/3=1,
        // column 4%3=1. Column 3 holds Del on row 0 and Enter from row 1, and row 3 holds 0 in the
        // middle with 00/000 or −/+ beside it, depending on mode.
        var rows = new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3" };
        for (var index = 0; index < rows.Length; index++)
        {
            // Copied into a per-iteration local so each button's lambda presses its own digit
            // instead of reading the shared loop index.
            var label = rows[index];
            Ui.Put(pad, PadButton(label, () => buffer.KeyPress(label[0]), "slate"), index / 3, index % 3);
        }
        // 127 is the delete code; the Back and Delete keys below send the same code.
        Ui.Put(pad, PadButton("Del", () => buffer.KeyPress(127), "red"), 0, 3);
        Ui.Put(pad, PadButton("0", () => buffer.KeyPress('0'), "slate"), 3, 1);
        if (mode is PosNumericMode.Price or PosNumericMode.ScaleValue) { Ui.Put(pad, PadButton("00", () => { buffer.KeyPress('0'); buffer.KeyPress('0'); }, "slate"), 3, 0); Ui.Put(pad, PadButton("000", () => { buffer.KeyPress('0'); buffer.KeyPress('0'); buffer.KeyPress('0'); }, "slate"), 3, 2); }
        if (mode == PosNumericMode.Quantity) { Ui.Put(pad, PadButton("−", () => buffer.Toggle(false), "blue"), 3, 0); Ui.Put(pad, PadButton("+", () => buffer.Toggle(true), "blue"), 3, 2); }
        Ui.Put(pad, PadButton("Enter", Submit, "green"), 1, 3, 3, 1);
        Ui.Put(body, pad, 5, 0);
        // Every key that reaches this handler is marked handled, so unmapped keys such as Tab or
        // letters are swallowed and never reach the window. Plus and minus call buffer.Toggle in
        // every mode, although the on-screen −/+ buttons exist only for Quantity.
        input = (_, keyboard) =>
        {
            if (keyboard.Key == Key.Escape)
            {
                Settle(null);
                keyboard.Handled = true;
                return;
            }
            if (keyboard.Key is Key.Enter or Key.Return)
            {
                Submit();
                keyboard.Handled = true;
                return;
            }
            if (keyboard.Key is Key.OemPlus or Key.Add) buffer.Toggle(true);
            else if (keyboard.Key is Key.OemMinus or Key.Subtract) buffer.Toggle(false);
            else if (keyboard.Key is >= Key.D0 and <= Key.D9 && keyboard.KeyboardDevice.Modifiers == ModifierKeys.None) buffer.KeyPress('0' + (keyboard.Key - Key.D0));
            else if (keyboard.Key is >= Key.NumPad0 and <= Key.NumPad9) buffer.KeyPress('0' + (keyboard.Key - Key.NumPad0));
            else if (keyboard.Key is Key.Back or Key.Delete) buffer.KeyPress(127);
            // The display is refreshed after every key, including keys that changed nothing.
            display.Text = buffer.Display;
            keyboard.Handled = true;
        };
        // A preview event on the focusable body sees keys before child buttons do, as long as
        // focus stays inside the body.
        body.PreviewKeyDown += input;
        // Price entries cancel themselves after 60 seconds and scale entries after 10; other modes
        // never time out. The interval runs from when the card is shown and is not restarted by
        // key presses.
        var seconds = price ? 60 : mode == PosNumericMode.ScaleValue ? 10 : 0;
        timer = seconds == 0 ? null : new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        if (timer is not null) timer.Tick += (_, _) => { Settle(null); Notice(title + " · No entry, cancelled"); };
        Action cancel = () => Settle(null);
        // Both hosts receive the cancel action, so dismissing the card from outside still resolves
        // the task with null.
        close = rightSide
            ? ShowUtility("", body, cancel, compact ? 390 : 480, mobile: false, keyboardOverlay: false, persistent: false)
            : ShowEmbeddedCard(body, 480, cancel, false);
        // Focus on the body is what lets the preview key handler receive typing.
        body.Focus();
        timer?.Start();
        return result.Task;

        Button PadButton(string caption, Action press, string tone) =>
            Ui.Button(caption, () => { press(); display.Text = buffer.Display; body.Focus(); }, tone, null, compact ? 20 : 26);

        void Settle(decimal? value)
        {
            // TrySetResult fails on every call after the first, so a late timer tick, a second
            // Escape or a host cancel after Enter cannot close the card twice.
            if (!result.TrySetResult(value)) return;
            timer?.Stop();
            if (input is not null) body.PreviewKeyDown -= input;
            close();
        }

        void Submit()
        {
            var value = buffer.Value;
            // Out-of-range values keep the card open with a message. With the defaults, 0 is
            // rejected unless allowZero is set or the mode is percent or coupon, and 100000.00
            // exceeds the 99999.99 maximum.
            if (value > maximum || value < minimum || (value == 0 && !allowZero && !clearsOnExit))
            {
                feedback.Text = "Value out of range";
                return;
            }
            Settle(value);
        }
    }

    private void ShowOptions()
    {
        // Does nothing while another modal is open, while a command is running, or while the cart
        // is not ready.
        if (_modal || _working || !_cart.Ready) return;
        // Each Option carries a number, a tile caption, a command key and an icon; number 32 has
        // an empty caption and becomes an invisible spacer that keeps the grid positions.
        List<Option> main =
        [
            new(1,"VOID ITEM","Void item","delete"), new(2,"CHANGE PRICE","Change price","price_tag"), new(3,"CHANGE QUANTITY","Change quantity","quantity"),
            new(4,"DISCOUNT ITEM","Discount item","discount"), new(5,"OPEN CASH DRAWER","Open cash drawer","drawer"), new(6,"REFUND ITEM CASH","Refund item cash","cash_refund"),
            new(7,"FACTORY COUPON","Coupon off","coupon"), new(8,"SEARCH ITEM","Search item","search"), new(9,"CANCEL SALE","Cancel sale","cancel"),
            new(10,"PAID ON ACCOUNT","Pay Account","account_payment"), new(11,"NON TAX SALE","Remove sale tax","tax_free"), new(12,"STARTING CASH","Starting Cash Amount","cash_in"),
            new(13,"REPRINT TICKET","Reprint ticket","printer"), new(14,"RETURN SALE","Sale / Return","sale_return"), new(15,"SUSPEND / RECALL","Suspend / Recall","hold"),
            new(16,"DISCOUNT SALE","Discount sale","discount"), new(17,"PAID OUT","Paid Out","cash_out"), new(18,"CLOSING REGISTER","Closing register","register_close"),
            new(19,"REPEAT ITEM","Repeat item","refresh"), new(20,"CHANGE DESCRIPTION","Change description","edit"), new(21,"ADD / EDIT ITEMS","Create Items","item_edit"),
            new(22,"TIPS SETTLEMENT","Tips Settlement","receipt_check"), new(23,"PINPAD MANAGER","PINPAD Manager","terminal"), new(24,"SCANNER SETUP","Scanner / scale","barcode"),
            new(25,"EWIC BALANCE","eWIC Balance","leaf"), new(26,"EBT-FOOD BALANCE","EBT Food Balance","basket"), new(27,"EBT-CASH BALANCE","EBT Cash Balance","money"),
            new(28,"APL DOWNLOAD","APL Download","download"), new(29,"DOWNLOAD IMAGE",null,"download"), new(30,"PAIR SSocket / SClient","Pair SSocket / SClient","refresh"),
            new(31,"EWIC REVERSAL (VOID) SALE","eWIC Reversal review","benefit_return"), new(32,"",null,""),
            new(33,"CLOCK TIME IN / OUT","Clock In / Clock Out","clock"), new(34,"LOYALTY MEMBER","Loyalty member","member"), new(35,"CASH OUT","Cash Out","cash_out"),
        ];
        // Lookup is ordinal and case-sensitive, so a key that differs only in case falls through
        // to the preview notice. Several keys share one handler, for example the station and
        // device screens.
        Dictionary<string, Action> actions = new(StringComparer.Ordinal)
        {
            ["Void item"]=()=>Execute(CancelMarkedLines()),
            ["Change price"]=EditPrice, ["Change quantity"]=EditQuantity, ["Refund item cash"]=ToggleRefund,
            ["Search item"]=OpenItemSearch, ["Suspend / Recall"]=ShowHeldSales, ["Repeat item"]=RepeatItem,
            ["Discount item"]=()=>{ _pendingSaleDiscount=false; ShowExplicitDiscount(); },
            ["Discount sale"]=()=>{ _pendingSaleDiscount=true; ShowExplicitDiscount(); }, ["Coupon off"]=Coupon,
            ["Remove sale tax"]=RemoveSaleTax, ["Change description"]=ChangeDescription, ["Sale / Return"]=ToggleReturnSale,
            ["Cancel sale"]=ClearDraft, ["About this version"]=ShowPreviewAbout, ["Appearance"]=ShowAppearance,
            ["Loyalty member"]=ShowLoyaltyMember, ["To stay / To go"]=ShowServiceSelection, ["Reprint ticket"]=ShowPracticeTickets,
            ["Daily report"]=ShowPracticeRegisterReport, ["Closing register"]=ShowPracticeRegisterReport, ["PINPAD Manager"]=ShowJalreraHistory,
            ["Tips Settlement"]=ShowTipsSettlement, ["Open cash drawer"]=OpenOriginalDrawer, ["Starting Cash Amount"]=ChangeStartingCash,
            ["Tally Cash"]=ShowCashTally, ["Cash Out"]=ShowCashOut, ["Create Items"]=ShowCatalogItems,
            ["Cash-out receipts"]=ShowCashOutReceipts, ["Paid Out"]=ShowPaidOut, ["Paid-out receipts"]=ShowPaidOutReceipts,
            ["Pay Account"]=ShowPayAccount, ["eWIC Balance"]=ShowEwicBalance, ["EBT Food Balance"]=()=>ShowEbtBalance(TenderKind.EbtFood),
            ["EBT Cash Balance"]=()=>ShowEbtBalance(TenderKind.EbtCash), ["Scanner / scale"]=ShowStationDevices,
            ["Synchronization"]=ShowSynchronization, ["Pair SSocket / SClient"]=ShowManualPairing, ["Customer display"]=ShowStationDevices,
            ["Station / devices"]=ShowStationDevices, ["Cash drawer sensor"]=ShowStationDeviceStatus, ["Device status"]=ShowStationDeviceStatus,
            ["POS health & events"]=ShowStationDeviceStatus, ["RemoteDesk"]=ShowRemoteDesk, ["KitchenHub menu"]=ShowKitchenHubMenu,
            ["Kitchen display"]=ShowKitchenDisplaySettings,
        };
        // The second page is shown when More options is toggled; list order, not the numbers, sets
        // each tile's position.
        List<Option> more =
        [
            new(40,"INSTANT GAMES","Instant games","gift"), new(43,"TALLY CASH","Tally Cash","money"), new(44,"DAILY REPORT","Daily report","receipt"),
            new(45,"ABOUT THIS VERSION","About this version","info"), new(46,"PAID-OUT RECEIPTS","Paid-out receipts","receipt"), new(47,"CASH-OUT RECEIPTS","Cash-out receipts","receipt"),
            new(48,"SYNCHRONIZATION","Synchronization","refresh"), new(50,"CUSTOMER DISPLAY","Customer display","terminal"), new(51,"STATION / DEVICES","Station / devices","tool"),
            new(52,"CASH DRAWER SENSOR","Cash drawer sensor","drawer"), new(53,"DEVICE STATUS","Device status","tool"), new(54,"POS HEALTH & EVENTS","POS health & events","tool"),
            new(55,"REMOTEDESK","RemoteDesk","terminal"), new(56,"UPDATE OBLARO","Update OblaRo","refresh"), new(49,"APPEARANCE","Appearance","palette"),
            new(57,"KITCHENHUB MENU","KitchenHub menu","receipt"), new(58,"KITCHEN DISPLAY","Kitchen display","terminal"),
        ];
        var body = new StackPanel { Margin = new Thickness(16) };
        var optionsHead = Ui.Grid("48", "48,*,250,104", 14);
        var optionsLogo = new Image { Width = 48, Height = 48, Stretch = Stretch.Uniform, Source = Ui.Bitmap(Path.Combine(AppContext.BaseDirectory, "Assets", "galaxy_login.png"), 96) };
        Ui.Put(optionsHead, optionsLogo, 0, 0);
        Ui.Put(optionsHead, Ui.Text("Options", 27, true, "Ink"), 0, 1);
        body.Children.Add(optionsHead);
        var buttons = Ui.Grid("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto", "*,*,*,*", 7, 6);
        buttons.Margin = new(0, 12, 0, 0);
        body.Children.Add(buttons);
        Action close = () => { };
        // closed guards every tile and button, so only the first press after opening closes the
        // card and runs a command.
        var closed = false;
        var additional = false;
        // Focus returns to the window after closing so main-screen keys work again.
        var exit = Ui.Button("Exit", () => { if (closed) return; closed = true; close(); Focus(); }, "red", "cancel", 18);
        Ui.HorizontalButton(exit, 22);
        AlignOptionLeft(exit);
        Ui.Put(optionsHead, exit, 0, 3);
        var phone = Ui.Button("Request support call", () => { if (closed) return; closed = true; close(); RequestSupportCall(); Focus(); }, "blue", null, 17);
        Ui.Put(optionsHead, phone, 0, 2);
        List<Button> visible = [];
        Button page = null!;
        page = Ui.Button("More options  →", () => { additional = !additional; Render(); }, "purple", "tool", 16);
        Ui.HorizontalButton(page, 22);
        AlignOptionLeft(page);
        // Window resizes re-render the tiles for the new width; the handler is removed in the
        // card's close callback so re-rendering stops once the menu is gone.
        SizeChangedEventHandler resized = (_, _) => Render();
        SizeChanged += resized;
        close = ShowEmbeddedCard(body, 1260, () => { closed = true; SizeChanged -= resized; });
        Render();
        exit.Focus();
        return;
        void Render()
        {
            // Each render rebuilds the grid from scratch; the page button is reused and appended
            // after the current page's tiles.
            buttons.Children.Clear(); visible.Clear();
            foreach (var option in additional ? more : main)
            {
                if (option.Caption.Length == 0)
                {
                    var spacer = Ui.Button(" ", () => { }, "slate", null, 13);
                    spacer.Visibility = Visibility.Hidden;
                    visible.Add(spacer);
                    continue;
                }
                // With no Action the Caption is used as the key. An option with no mapped command
                // only shows a preview notice. A mapped command runs after the menu closes, since
                // its screen does not open over another card.
                var action = option.Action ?? option.Caption;
                // Tone is chosen by option number, for example green for 2, 4, 7 and 9, blue for
                // 24, and slate otherwise. The icon comes from OptionIcon on the command key, not
                // from the option's own icon field.
                OptionButton(option.Caption, actions.TryGetValue(action, out var command) ? () => { if (closed) return; closed = true; close(); command(); } : () => Notice(action + " preview"), option.Number is 24 or 28 or 39 ? "blue" : option.Number is 29 or 61 ? "amber" : option.Number is 2 or 4 or 7 or 9 ? "green" : option.Number is 16 or 21 or 26 or 30 or 31 or 35 ? "red" : option.Number is 33 or 48 ? "amber" : "slate", OptionIcon(action), 13);
            }
            visible.Add(page);
            // The main page always has 4 columns. The second page allows about 220 per column
            // after subtracting 103 from the window width, clamped to 4..7: a 1400-wide window
            // gives ceil(1297/220)=6 columns, and a 900-wide one gives 4.
            var columns = additional ? Math.Clamp((int)Math.Ceiling((ActualWidth - 103) / 220), 4, 7) : 4;
            // Rows are rounded up: the main page's 35 entries plus the page button fill 36/4 = 9
            // rows, and the second page's 18 tiles at 6 columns take 3.
            buttons.Rows = Math.Max(1, (int)Math.Ceiling(visible.Count / (double)columns));
            buttons.Columns = columns;
            for (var index = 0; index < visible.Count; index++) Ui.Put(buttons, visible[index], index / columns, index % columns);
            // Font size is a quarter of the button's smaller side with a floor of 10, so a 60x200
            // tile gets 14.4. Tiles created in this pass have not been laid out yet, so their
            // actual size is zero and they start at 10 until a resize re-renders them.
            Action<Button> reflow = button => { Ui.TextButton(button, Math.Max(10, Math.Min(button.ActualHeight, button.ActualWidth) * .24), weight: FontWeights.SemiBold); Ui.HorizontalButton(button, 22); AlignOptionLeft(button); };
            foreach (Button button in buttons.Children.OfType<Button>()) reflow(button);
            Ui.HorizontalButton(page, 22);
        }
        void OptionButton(string caption, Action action, string tone, string icon, double size = 16)
        {
            var button = Ui.Button(caption, action, tone, icon, size);
            PaymentVisuals.LongCaption(button);
            Ui.HorizontalButton(button, 22);
            AlignOptionLeft(button);
            visible.Add(button);
        }
    }

    /// <summary>
    /// The content is stretched, and when it is a panel its text blocks are left-aligned; any other
    /// kind of content only gets the stretch.
    /// </summary>
    private static void AlignOptionLeft(Button button)
    {
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        if (button.Content is not Panel stack) return;
        stack.HorizontalAlignment = HorizontalAlignment.Stretch;
        foreach (var label in stack.Children.OfType<TextBlock>()) label.TextAlignment = TextAlignment.Left;
    }

    /// <summary>
    /// Only four command keys get their own icons; every other key, mapped or not, gets the tool
    /// icon.
    /// </summary>
    private static string OptionIcon(string action) => action is "Daily report" ? "receipt" : action is "About this version" ? "info" : action is "RemoteDesk" ? "terminal" : action is "Update OblaRo" ? "refresh" : "tool";

    private void ShowPreviewAbout()
    {
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(Ui.Text("OblaRo " + SplashPanel.RunningVersion(), 27, true, "Ink"));
        var subtitle = Ui.Text("OblaRo Point of Sale", 18);
        subtitle.Margin = new Thickness(0, 12, 0, 16);
        body.Children.Add(subtitle);
        // The OK lambda reads close when clicked, by which time it holds the card's closer.
        Action close = () => { };
        var okButton = Ui.Button("OK", () => { close(); }, "blue", null, 18);
        okButton.Height = 48;
        body.Children.Add(okButton);
        close = ShowEmbeddedCard(body, 600, null);
        okButton.Focus();
    }

    /// <summary>
    /// Routes by cart state. A pending original-order save or a loaded legacy order is saved, and a
    /// sale with an order header goes to held sales. Otherwise the order picker opens, in adding
    /// mode when any line has Borrador 0.
    /// </summary>
    private async void ShowOriginalOrderMenu()
    {
        if (_working || _modal || !_cart.Ready) return;
        if (_cart.HasPendingOriginalOrderSave() || _cart.Current.Header.LegacyOrder is not null)
        {
            await SaveOriginalOrder(null);
            return;
        }
        if (_cart.Current.Header.Order is not null)
        {
            ShowHeldSales();
            return;
        }
        await ShowOriginalOrders(_cart.Current.Lines.Any(x => x.Borrador == 0), true);
    }

    private async Task ShowOriginalOrders(bool addingItems, bool allowNew)
    {
        if (_working || _modal || !_cart.Ready) return;
        // Opening an order replaces the cart, so it is refused while lines exist unless they are
        // being added to the order.
        if (!addingItems && _cart.Current.Lines.Count != 0)
        {
            Notice("Finish or suspend the current items before opening an original order.");
            return;
        }
        IReadOnlyList<LegacyNamedOrderSummary> summaries = [];
        // When RunSaleCommand returns false the flow stops; summaries stays empty until the read
        // succeeds.
        if (!await RunSaleCommand(async () =>
        {
            // The linked source cancels on app shutdown or after 15 seconds, whichever comes
            // first, and is disposed when the lambda finishes.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            summaries = await _cart.ReadOriginalOrdersAsync(timeout.Token);
        })) return;
        // A new order is offered only when items are being added and allowNew is set.
        var choice = await ChooseOriginalOrder(summaries, allowNew && addingItems);
        if (choice.Cancelled) return;
        if (choice.NewOrder) { await CreateOriginalOrder(summaries); return; }
        if (choice.Order is null) return;
        LegacyNamedOrder? order = null;
        if (!await RunSaleCommand(async () =>
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            order = await _cart.ReadOriginalOrderAsync(choice.Order.Name, timeout.Token);
        })) return;
        if (order is null) return;
        if (addingItems)
        {
            if (!await ConfirmInMain("Add items to order", "Add the current items to " + order.Origin.Name + " and save the combined order?", "Add items")) return;
            // The combined order is saved only if the append succeeded.
            if (await RunSaleCommand(() => _cart.AppendOriginalOrderAsync(order), true)) await SaveOriginalOrder(null);
            return;
        }
        if (await RunSaleCommand(() => _cart.LoadOriginalOrderAsync(order)))
        {
            // Selects the first restored line, or clears the selection when the order has no
            // lines.
            _cartGrid.SelectedItem = _cart.Lines.FirstOrDefault();
            Notice("Order " + order.Origin.Name + " opened · Original quantities and amounts restored");
        }
    }
}
