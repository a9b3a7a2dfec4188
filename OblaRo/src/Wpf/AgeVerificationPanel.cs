/*
 * A WPF panel that decides whether an age-restricted item may be added, either from an ID barcode
 * typed into a nearly invisible scanner box or from a birth date typed or picked in a popup
 * calendar. Scanner text starts a 100 ms timer, and ScanFinished reads the barcode through
 * PosIdBarcode.TryRead only after two quiet seconds. Both paths feed Evaluate, the only method
 * that enables Approve and sets the result card. The shared flags _manual, _updating, _authorizing
 * and _finished make each event handler ignore input during mode switches, programmatic text
 * changes, manager authorization and after completion. Finish runs Dispose and then raises
 * Completed at most once, with an AgeApproval or with null for cancel.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed class AgeVerificationPanel : UserControl, IDisposable
{
    /// <summary>
    /// Required age in years. Text and calendar helpers treat it as a real age only inside 0..130;
    /// otherwise the label shows the raw number and the calendar falls back to 21.
    /// </summary>
    private readonly int _minimum;
    private readonly TextBox _birth;
    private readonly Popup _calendarPopup;
    private PosGrid _calendarDays;
    private TextBlock _calendarMonth;
    private DateOnly _displayMonth;
    private readonly TextBox _scanner;
    private readonly TextBlock _scanHint;
    private readonly TextBlock _resultTitle;
    private readonly TextBlock _resultDetail;
    private readonly ProgressBar _progress;
    private readonly Button _approve;
    private readonly Button _manualToggle;
    private readonly Button _manager;
    private readonly Button _calendarButton;
    private readonly Border _result;
    private readonly DispatcherTimer _scanTimer;
    private readonly Func<Task<bool>> _authorizeMaster;
    /// <summary>
    /// The birth date under evaluation, from a successful scan or a parsed manual entry. It is null
    /// when nothing parses, which Evaluate treats as age -1.
    /// </summary>
    private DateOnly? _enteredBirth;
    /// <summary>
    /// Expiration from the last successful scan. It stays null for manual entry, so no expiry is
    /// required in that mode.
    /// </summary>
    private DateOnly? _expiration;
    /// <summary>
    /// Set when a parsed scan has an expiration on or before today. Only a later parse with an
    /// unexpired date clears it; ResetScan and failed reads keep it. While it is set, Evaluate
    /// reports the item as blocked and manual entry and the calendar cannot be opened.
    /// </summary>
    private DateOnly? _rejectedExpiration;
    private bool _manual;
    /// <summary>
    /// Raised around programmatic Clear and Text assignments, so the TextChanged handlers don't
    /// treat the panel's own edits as user or scanner input.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// True when the current data came from the scanner. Evaluate then treats a missing expiration
    /// as expired.
    /// </summary>
    private bool _scanned;
    private bool _finished;
    private bool _authorizing;
    /// <summary>
    /// Stopwatch timestamp of the latest scanner input, which ScanFinished uses for its two-second
    /// quiet period.
    /// </summary>
    private long _lastInput;

    /// <summary>
    /// Raised once by Finish: null means the item was cancelled, otherwise it carries the approved
    /// age.
    /// </summary>
    public event Action<AgeApproval?> Completed;

    public AgeVerificationPanel(string product, int minimum, string department, Func<Task<bool>> authorizeMaster)
    {
        _birth = new TextBox { MaxLength = 10, FontSize = 22, IsReadOnly = true };
        _calendarPopup = new Popup { Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        // An opacity of 0.015 leaves the box focusable and able to receive keystrokes while
        // _scanHint sits on top of it. AcceptsReturn and AcceptsTab keep line breaks and tabs from
        // a barcode payload inside the text instead of moving focus.
        _scanner = new TextBox { AcceptsReturn = true, AcceptsTab = true, Opacity = 0.015, MaxLength = 16000 };
        _scanHint = Ui.Text("Ready to scan", 17, true, "Ink");
        _resultTitle = Ui.Text("Check the customer's identification", 20, true, "Ink");
        _resultDetail = Ui.Text("The item will be added after you approve the age check.", 15, false, "Ink");
        _progress = new ProgressBar { IsIndeterminate = true, Height = 5, Visibility = Visibility.Hidden, VerticalAlignment = VerticalAlignment.Bottom };
        _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _minimum = minimum;
        _authorizeMaster = authorizeMaster;

        var grid = Ui.Grid("Auto,Auto,Auto,196,104,54", "*", 0, 8);
        Ui.Put(grid, Ui.Text(product, 20, true, "Ink"), 0);
        Ui.Put(grid, Ui.Text(department, 14, false, "Muted"), 1);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Within 0..130 the label shows the latest qualifying birth date from
        // PosAgeCheck.BirthDateCutoff in invariant US-style format; any other minimum is shown
        // only as a number.
        Ui.Put(grid, Ui.Text(minimum is >= 0 and <= 130 ? "Born on or before " + PosAgeCheck.BirthDateCutoff(today, minimum).ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture) : $"Minimum age: {minimum}", 17, true), 2);

        var verification = Ui.Grid("*", "*,*", 10);
        var scanPanel = new StackPanel { Children = { Ui.Text("Scan identification", 19, true), Ui.Text("Scan the PDF417 barcode on the back of the customer's ID.", 14, false, "Muted") } };
        var scanCapture = Ui.Grid("64", "*");
        Ui.Put(scanCapture, _scanner);
        _scanHint.IsHitTestVisible = false;
        _scanHint.TextAlignment = TextAlignment.Center;
        Ui.Put(scanCapture, _scanHint);
        Ui.Put(scanCapture, _progress);
        scanPanel.Children.Add(scanCapture);
        var scanAgain = Ui.Button("Scan again", ResetScan, "blue", "barcode", 15);
        scanAgain.Height = 46;
        Ui.HorizontalButton(scanAgain, 20);
        Ui.SetCornerRadius(scanAgain, new CornerRadius(9));
        scanPanel.Children.Add(scanAgain);
        var scanCard = Ui.Card(scanPanel);
        scanCard.Padding = new Thickness(12);
        Ui.Put(verification, scanCard, 0);

        var manualPanel = new StackPanel { Children = { Ui.Text("Date of birth", 19, true), Ui.Text("Type MM/DD/YYYY or open the large calendar.", 14, false, "Muted") } };
        _birth.Height = 52;
        _birth.FontSize = 23;
        _birth.Padding = new Thickness(14, 5, 14, 5);
        _birth.VerticalContentAlignment = VerticalAlignment.Center;
        // Keep the date field in the same shell as the scanner capture while
        // making its editable state immediately visible.
        _birth.SetResourceReference(Control.BackgroundProperty, "InputBackground");
        _birth.SetResourceReference(Control.ForegroundProperty, "Ink");
        _birth.SetResourceReference(Control.BorderBrushProperty, "Accent");
        _birth.BorderThickness = new Thickness(1.4);
        Ui.SetCornerRadius(_birth, new CornerRadius(9));
        manualPanel.Children.Add(_birth);
        var calendarPanel = Ui.Grid("44,*", "*", 0, 10);
        calendarPanel.Width = 360;
        var navigation = Ui.Grid("44", "40,40,*,40,40", 5);
        var fastPreviousMonth = CalendarArrow("«", () => MoveCalendar(-12), "Previous year");
        var previousMonth = CalendarArrow("‹", () => MoveCalendar(-1), "Previous month");
        var nextMonth = CalendarArrow("›", () => MoveCalendar(1), "Next month");
        var fastNextMonth = CalendarArrow("»", () => MoveCalendar(12), "Next year");
        _calendarMonth = Ui.Text("", 18, true, "Ink");
        _calendarMonth.TextAlignment = TextAlignment.Center;
        _calendarMonth.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(navigation, fastPreviousMonth);
        Ui.Put(navigation, previousMonth, 0, 1);
        Ui.Put(navigation, _calendarMonth, 0, 2);
        Ui.Put(navigation, nextMonth, 0, 3);
        Ui.Put(navigation, fastNextMonth, 0, 4);
        Ui.Put(calendarPanel, navigation);
        _calendarDays = Ui.Grid("22,34,34,34,34,34,34", "*,*,*,*,*,*,*", 4, 4);
        Ui.Put(calendarPanel, _calendarDays, 1, 0);
        var calendarBlue = Ui.Brush("#102B41");
        var calendar = new Border { Child = calendarPanel, Background = calendarBlue, CornerRadius = new CornerRadius(18), Padding = new Thickness(14), BorderThickness = new Thickness(0) };
        _calendarPopup.Child = calendar;
        _calendarPopup.PlacementTarget = _birth;
        var dateActions = Ui.Grid("50", "*,*", 8);
        _calendarButton = Ui.Button("Calendar", OpenCalendar, "blue", null, 15);
        ModernDateButton(_calendarButton, "\ue787");
        Ui.Put(dateActions, _calendarButton, 0);
        // The calendar starts on the month of the cutoff date, so the first view already sits near
        // the boundary the cashier must check.
        var initialMonth = PosAgeCheck.BirthDateCutoff(today, minimum is >= 0 and <= 130 ? minimum : 21);
        _displayMonth = new DateOnly(initialMonth.Year, initialMonth.Month, 1);
        RenderCalendar();
        _manualToggle = Ui.Button("Manual entry", ToggleManual, "slate", "edit", 14);
        Ui.HorizontalButton(_manualToggle, 19);
        Ui.SetCornerRadius(_manualToggle, new CornerRadius(9));
        Ui.Put(dateActions, _manualToggle, 0, 1);
        manualPanel.Children.Add(dateActions);
        var manualCard = Ui.Card(manualPanel);
        manualCard.Padding = new Thickness(12);
        Ui.Put(verification, manualCard, 0, 1);
        Ui.Put(grid, verification, 3);

        var resultPanel = new StackPanel();
        resultPanel.Children.Add(_resultTitle);
        resultPanel.Children.Add(_resultDetail);
        _result = Ui.Card(new ScrollViewer { Content = resultPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _result.Padding = new Thickness(16);
        Ui.Put(grid, _result, 4);

        var footer = Ui.Grid("56", ".8*,*,1.1*", 10);
        var cancel = Ui.Button("Cancel item", () => Finish(null), "red", "void", 16); Ui.HorizontalButton(cancel, 20); Ui.Put(footer, cancel);
        _manager = Ui.Button("Manager authorization", AuthorizeManager, "gold", "tool", 15);
        Ui.HorizontalButton(_manager, 20);
        _manager.IsEnabled = authorizeMaster != null;
        Ui.Put(footer, _manager, 0, 1);
        _approve = Ui.Button("Approve & add item", Confirm, "green", "check", 16);
        Ui.HorizontalButton(_approve, 20);
        _approve.IsEnabled = false;
        Ui.Put(footer, _approve, 0, 2);
        Ui.Put(grid, footer, 5);
        Content = grid;

        // Each manual edit drops any scan state and reparses. "04/09/2001" and "04092001" both
        // parse; any other shape gives null, and Evaluate shows the invalid-date message.
        // MaxLength 10 fits the slashed form exactly.
        _birth.TextChanged += delegate
        {
            if (!_updating && _manual && !_finished)
            {
                _scanned = false;
                _expiration = null;
                _enteredBirth = DateOnly.TryParseExact(_birth.Text.Trim(), ["MM/dd/yyyy", "MMddyyyy"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var manual) ? manual : null;
                Evaluate();
            }
        };
        // Confirm runs Evaluate again, so Enter approves only when the current entry passes.
        _birth.PreviewKeyDown += delegate (object _, KeyEventArgs e) { if (e.Key == Key.Enter) { Confirm(); e.Handled = true; } };
        // Whitespace-only text and changes made while the panel is updating, in manual mode,
        // authorizing or finished are ignored. Otherwise the previous result is cleared, Approve
        // is disabled and the polling timer starts or keeps running.
        _scanner.TextChanged += delegate
        {
            if (_updating || _manual || _authorizing || _finished || !HasScan(_scanner.Text)) return;
            _enteredBirth = _expiration = null;
            _approve.IsEnabled = false;
            _lastInput = Stopwatch.GetTimestamp();
            _progress.Visibility = Visibility.Visible;
            _scanHint.Text = "Reading ID…";
            _scanTimer.Start();
        };
        // Enter and Tab also refresh the timestamp, so separators inside a long payload count as
        // ongoing input.
        _scanner.PreviewKeyDown += delegate (object _, KeyEventArgs e) { if (e.Key is Key.Enter or Key.Tab) _lastInput = Stopwatch.GetTimestamp(); };
        _scanTimer.Tick += ScanFinished;
        // Focus goes to the hidden scanner box on load, so a scan lands there without a click.
        Loaded += delegate { FocusScanner(); };
    }

    /// <summary>
    /// Replaces the button content with an icon and caption grid. Both bind Foreground to the
    /// button, so enabled, disabled and theme colours still flow to the custom content.
    /// </summary>
    private static void ModernDateButton(Button button, string glyph)
    {
        // The glyph and caption are grouped in a left-aligned cluster.
        var content = Ui.Grid("*", "Auto,*", 8);
        var icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
        icon.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = button });
        var label = Ui.Text("Calendar", 15, true, "Ink");
        label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = button });
        Ui.Put(content, icon);
        Ui.Put(content, label, 0, 1);
        button.Content = content;
        button.Padding = new Thickness(14, 4, 14, 4);
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.BorderThickness = new Thickness(1.4);
        Ui.SetCornerRadius(button, new CornerRadius(9));
    }

    private static Button CalendarArrow(string caption, Action action, string tooltip)
    {
        var button = Ui.Button(caption, action, "blue", null, 22);
        button.ToolTip = tooltip;
        button.Padding = new Thickness(0);
        button.BorderThickness = new Thickness(0);
        // A radius of 999 rounds the button fully whatever its size.
        Ui.SetCornerRadius(button, new CornerRadius(999));
        return button;
    }

    /// <summary>
    /// Moves only when the target month is between the month 130 years ago and the current month,
    /// comparing year and month. An overshoot does nothing rather than clamping, so "»" from a
    /// month less than a year before the current one is ignored.
    /// </summary>
    private void MoveCalendar(int months)
    {
        var requested = _displayMonth.AddMonths(months);
        var minimum = DateOnly.FromDateTime(DateTime.Today).AddYears(-130);
        var maximum = DateOnly.FromDateTime(DateTime.Today);
        if (requested.Year < minimum.Year || requested.Year == minimum.Year && requested.Month < minimum.Month ||
            requested.Year > maximum.Year || requested.Year == maximum.Year && requested.Month > maximum.Month) return;
        _displayMonth = requested;
        RenderCalendar();
    }

    /// <summary>
    /// Rebuilds the whole grid: a weekday header row, then six rows of seven cells (42) starting on
    /// the Sunday on or before the first of the month. If the first falls on a Wednesday (DayOfWeek
    /// 3), the grid starts three days earlier and index 3 is day 1.
    /// </summary>
    private void RenderCalendar()
    {
        if (_calendarDays == null || _calendarMonth == null) return;
        _calendarMonth.Text = _displayMonth.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        _calendarDays.Children.Clear();
        string[] headings = ["S", "M", "T", "W", "T", "F", "S"];
        for (var column = 0; column < headings.Length; column++)
        {
            var heading = Ui.Text(headings[column], 12, true, "Muted");
            heading.TextAlignment = TextAlignment.Center;
            heading.VerticalAlignment = VerticalAlignment.Center;
            Ui.Put(_calendarDays, heading, 0, column);
        }
        var first = new DateOnly(_displayMonth.Year, _displayMonth.Month, 1);
        var start = first.AddDays(-(int)first.DayOfWeek);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var minimum = today.AddYears(-130);
        for (var index = 0; index < 42; index++)
        {
            var date = start.AddDays(index);
            var current = date.Month == _displayMonth.Month;
            var selected = _enteredBirth == date;
            // date is declared inside the loop, so each cell's lambda captures its own day.
            var cell = Ui.Button(date.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), () => SelectCalendarDate(date), selected ? "blue" : "slate", null, 16);
            cell.Padding = new Thickness(0);
            cell.BorderThickness = new Thickness(selected || date == today ? 2 : 0);
            cell.Background = Ui.Brush(selected ? "#078FBA" : current ? "#183A52" : "#0C2639");
            cell.Foreground = Ui.Brush(current ? "#F6FBFF" : "#7894A8");
            cell.BorderBrush = Ui.Brush(date == today ? "#67D8FF" : selected ? "#A7EBFF" : "#294A60");
            // Days outside the last 130 years or after today are dimmed to .28 and disabled. Days
            // from neighbouring months are dimmed to .6 but stay selectable.
            cell.Opacity = date < minimum || date > today ? .28 : current ? 1 : .6;
            cell.IsEnabled = date >= minimum && date <= today;
            Ui.SetCornerRadius(cell, new CornerRadius(9));
            Ui.Put(_calendarDays, cell, 1 + index / 7, index % 7);
        }
    }

    /// <summary>
    /// Selection only writes the text. The _birth TextChanged handler then parses and evaluates it
    /// just like typing, which is why this method requires manual mode.
    /// </summary>
    private void SelectCalendarDate(DateOnly date)
    {
        if (_finished || !_manual) return;
        _birth.Text = date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        _calendarPopup.IsOpen = false;
        _birth.Focus();
        _birth.SelectAll();
    }

    /// <summary>
    /// Tries to switch to manual mode first. The second check stops here if ToggleManual refused.
    /// The popup opens on the month of the entered date, or of the cutoff when there is none.
    /// </summary>
    private void OpenCalendar()
    {
        if (_finished || _authorizing || _rejectedExpiration.HasValue) return;
        if (!_manual) ToggleManual();
        if (!_manual) return;
        var selected = _enteredBirth ?? PosAgeCheck.BirthDateCutoff(DateOnly.FromDateTime(DateTime.Today), _minimum is >= 0 and <= 130 ? _minimum : 21);
        _displayMonth = new DateOnly(selected.Year, selected.Month, 1);
        RenderCalendar();
        _calendarPopup.IsOpen = true;
    }

    /// <summary>
    /// True when the text holds at least one printable, non-whitespace character.
    /// </summary>
    private static bool HasScan(string text) => text.Any(c => !char.IsWhiteSpace(c) && !char.IsControl(c));

    /// <summary>
    /// Runs every 100 ms while a scan is pending. It stops when the panel is done, authorizing or
    /// the box is empty, and keeps waiting until two seconds have passed since the last input.
    /// Clears happen under _updating so they don't restart the timer through TextChanged.
    /// </summary>
    private void ScanFinished(object sender, EventArgs e)
    {
        if (_finished || _authorizing || !HasScan(_scanner.Text)) { _scanTimer.Stop(); _progress.Visibility = Visibility.Hidden; return; }
        if (Stopwatch.GetElapsedTime(_lastInput) < TimeSpan.FromSeconds(2)) return;
        var raw = _scanner.Text;
        _scanTimer.Stop();
        _progress.Visibility = Visibility.Hidden;
        _updating = true;
        try
        {
            _scanner.Clear();
            _birth.Clear();
            _enteredBirth = _expiration = null;
            _scanned = true;
            // On a failed read the error is shown and Approve stays off. Evaluate is not called,
            // so the message stays on screen.
            if (!PosIdBarcode.TryRead(raw, out var dates, out var error))
            {
                _approve.IsEnabled = false;
                _scanHint.Text = "Scan not recognized";
                _resultTitle.Text = "Unable to read this ID";
                _resultDetail.Text = error;
                return;
            }
            _enteredBirth = dates.BirthDate;
            _expiration = dates.ExpirationDate;
            // An ID expiring today counts as expired. Manual entry is locked while such an ID is
            // on record.
            _rejectedExpiration = _expiration <= DateOnly.FromDateTime(DateTime.Today) ? _expiration : null;
            _manualToggle.IsEnabled = _rejectedExpiration == null;
            _birth.Text = dates.BirthDate.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            _scanHint.Text = "ID read successfully";
            Evaluate();
        }
        finally { raw = ""; _updating = false; }
    }

    /// <summary>
    /// Returns whether the item may be approved now, and also sets Approve and the result card. For
    /// example, with minimum 21 a valid birth giving age 20 shows "Age requirement not met" on the
    /// red card with Approve off. An expired flag outranks every birth-date message.
    /// </summary>
    private bool Evaluate()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var age = _enteredBirth is { } birth ? PosAgeCheck.Age(birth, today) : -1;
        var validBirth = age is >= 0 and <= 130;
        // Manual entries have _scanned false, so they need no expiration. A scanned record without
        // one is treated as expired.
        var expired = _rejectedExpiration is not null || _scanned && (_expiration is null || _expiration <= today);
        var ok = validBirth && age >= _minimum && !expired;
        _approve.IsEnabled = ok;
        // Green when approvable, red when expired or a date is present but fails, blue when
        // nothing has been entered yet.
        _result.Background = Ui.Brush(ok ? "#103D33" : expired || _enteredBirth is not null ? "#4B2029" : "#102B41");
        _result.BorderBrush = Ui.Brush(ok ? "#3AAF8D" : expired || _enteredBirth is not null ? "#DD6E7C" : "#29465C");
        _resultTitle.Text = expired ? "ID expired · Item blocked" : !validBirth ? "Enter a valid date of birth" : age < _minimum ? "Age requirement not met" : "Age requirement met";
        var details = validBirth ? $"Age: {age} years   ·   Birth date: {_enteredBirth!.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture)}\n" : "";
        // The rejected expiration is shown first so the blocked reason stays visible after a
        // reset; without any expiration, a valid date is labelled as a manual check.
        if ((_rejectedExpiration ?? _expiration) is { } expiration) details += "Expiration date: " + expiration.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "\n";
        else if (validBirth) details += "Manual ID check\n";
        _resultDetail.Text = details + (expired ? "Scan an unexpired ID or cancel. The item has not been added." : !validBirth ? "Use MM/DD/YYYY or choose a date from the calendar." : ok ? "Confirm the ID belongs to the customer, then approve." : "The item has not been added.");
        return ok;
    }

    /// <summary>
    /// Switches between scanner and manual entry. Leaving manual goes through ResetScan, and a
    /// rejected expiration blocks both directions.
    /// </summary>
    private void ToggleManual()
    {
        if (_finished || _authorizing || _rejectedExpiration.HasValue) return;
        if (_manual)
        {
            ResetScan();
            return;
        }
        // Displaying the date field without changing this state would let a
        // moved focus or late scanner event reopen the scanner mid-entry.
        _scanTimer.Stop();
        _progress.Visibility = Visibility.Hidden;
        _updating = true;
        _scanner.Clear();
        _updating = false;
        _manual = true;
        _scanner.IsEnabled = false;
        _birth.IsReadOnly = false;
        SetCaption(_manualToggle, "Use scanner");
        _scanHint.Text = "Manual entry selected";
        _birth.Focus();
    }

    /// <summary>
    /// Returns to scanner mode and clears every input except _rejectedExpiration. When that is set,
    /// Evaluate immediately shows the blocked state again, because expired depends only on it once
    /// _scanned is false.
    /// </summary>
    private void ResetScan()
    {
        if (_finished || _authorizing) return;
        _scanTimer.Stop();
        _progress.Visibility = Visibility.Hidden;
        _updating = true;
        _scanner.Clear();
        _birth.Clear();
        _updating = false;
        _calendarPopup.IsOpen = false;
        _manual = false;
        _scanner.IsEnabled = true;
        _birth.IsReadOnly = true;
        SetCaption(_manualToggle, "Manual entry");
        _manualToggle.IsEnabled = _rejectedExpiration == null;
        _enteredBirth = _expiration = null;
        _scanned = false;
        _approve.IsEnabled = false;
        _scanHint.Text = "Ready to scan";
        _resultTitle.Text = "Check the customer's identification";
        _resultDetail.Text = "Scan the ID or enter its birth date. The item has not been added.";
        if (_rejectedExpiration is not null) Evaluate();
        FocusScanner();
    }

    /// <summary>
    /// Focus goes to the scanner only when scanner mode is active, so it never steals focus from
    /// the date field or the authorization flow.
    /// </summary>
    private void FocusScanner()
    {
        if (!_finished && !_authorizing && !_manual) _scanner.Focus();
    }

    private static void SetCaption(Button button, string caption)
    {
        // The manual action has two states.
        if (button.Content is Panel { } content && content.Children.OfType<TextBlock>().FirstOrDefault() is { } text) text.Text = caption;
        // Keeps the automation name matching the visible caption after the mode changes.
        AutomationProperties.SetName(button, caption);
    }

    /// <summary>
    /// Evaluate recomputes against today's date before approval, so stale UI state can't approve.
    /// The age is computed again from the same birth date.
    /// </summary>
    private void Confirm()
    {
        if (_finished || _authorizing || !Evaluate()) return;
        Finish(new AgeApproval(PosAgeCheck.Age(_enteredBirth!.Value, DateOnly.FromDateTime(DateTime.Today))));
    }

    /// <summary>
    /// While the awaited authorization runs, _authorizing freezes scanning, manual toggling and
    /// approval. On success the approval carries the age (0 when no birth date, never negative) and
    /// a UTC timestamp.
    /// </summary>
    private async void AuthorizeManager()
    {
        if (_finished || _authorizing || _authorizeMaster == null) return;
        _authorizing = true;
        _manager.IsEnabled = false;
        _approve.IsEnabled = false;
        _scanTimer.Stop();
        _progress.Visibility = Visibility.Hidden;
        try
        {
            // _finished is checked again after the await because Cancel may have completed the
            // panel meanwhile.
            if (await _authorizeMaster() && !_finished)
                Finish(new AgeApproval(_enteredBirth is { } birth ? Math.Max(0, PosAgeCheck.Age(birth, DateOnly.FromDateTime(DateTime.Today))) : 0, DateTimeOffset.UtcNow));
        }
        finally
        {
            _authorizing = false;
            // The finally block restores the buttons and result only if the panel is still open,
            // whether authorization was declined or threw.
            if (!_finished) { _manager.IsEnabled = true; Evaluate(); FocusScanner(); }
        }
    }

    /// <summary>
    /// The _finished guard makes completion happen once. Dispose runs before the event, so the
    /// panel is already inert when subscribers react.
    /// </summary>
    private void Finish(AgeApproval result)
    {
        if (_finished) return;
        Dispose();
        Completed?.Invoke(result);
    }

    /// <summary>
    /// Setting _finished first makes every handler ignore the clears below. _updating is left set,
    /// and the timer's Tick handler is removed so no pending scan can fire afterward.
    /// </summary>
    public void Dispose()
    {
        _finished = true;
        _calendarPopup.IsOpen = false;
        _scanTimer.Stop();
        _scanTimer.Tick -= ScanFinished;
        _updating = true;
        _scanner.Clear();
        _birth.Clear();
        _rejectedExpiration = _expiration = _enteredBirth = null;
    }
}
