using System.Globalization;
#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
#endif
using System.Text.Json;
using OblaRo.Core;
#if WINDOWS
using Microsoft.UI.Xaml.Media.Imaging;
#endif
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

internal sealed class AgeVerificationPreviewPage : ModalHostPage
{
    private bool started;
    private readonly List<string> checks = [];

    public AgeVerificationPreviewPage()
    {
        BackgroundColor = Color.FromArgb(AppAppearance.Current.Background);
        var scene = new VerticalStackLayout { Padding = 28 };
        scene.Children.Add(PosTheme.Text("AGE CHECK · SAMPLE DATA ONLY", 24, "#F2F6FF"));
        SetScene(scene);
        Loaded += async (_, _) =>
        {
            // Loaded can fire more than once, for example when the page is re-hosted. This flag
            // keeps the test from running twice and writing results twice.
            if (started)
                return;
            started = true;
            // Live scanner mode takes priority over the output folder. When both arguments are
            // given, only the live test runs and the window closes afterwards.
            var liveFolder = Environment.GetCommandLineArgs().FirstOrDefault(
                    x => x.StartsWith("--age-scan-live=", StringComparison.Ordinal))?[
                    "--age-scan-live=".Length..];
            if (liveFolder is not null)
            {
                Directory.CreateDirectory(liveFolder);
                var observations = new List<object>();
                var live = new AgeVerificationPage("SCANNER TEST · NO SALE", 21, "Scan your ID when instructed");
                // The whole list is rewritten on every observation, so the file always holds every
                // scan so far even if the window is closed mid-test.
                live.ScanObservation = observation =>
                {
                    observations.Add(observation);
                    File.WriteAllText(Path.Combine(liveFolder, "scan-structure.json"),
                        JsonSerializer.Serialize(observations, new JsonSerializerOptions { WriteIndented = true }));
                };
                File.WriteAllText(Path.Combine(liveFolder, "ready.txt"),
                    "Scanner test ready. No database or hardware commands. Raw identification is not saved.");
                await ShowDialogAsync(live);
                Microsoft.Maui.Controls.Application.Current!.CloseWindow(Window!);
                return;
            }
            // Sixteen is the length of "--age-ui-output=", so the slice leaves only the folder
            // path. Without this argument a plain sample dialog is shown and nothing is written.
            var folder = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("--age-ui-output=", StringComparison.Ordinal))?[16..];
            if (folder is null)
            {
                await ShowDialogAsync(new AgeVerificationPage("AGE-RESTRICTED ITEM", 21, "Sample department"));
                return;
            }
            // The folder is created before the try block, so error.txt always has somewhere to go
            // if the checks throw.
            Directory.CreateDirectory(folder);
            try
            {
                await Verify(folder);
                var output = Path.Combine(folder, "results.json");
                var text = JsonSerializer.Serialize(new { Passed = true, CodeResetOnFailure = true, CancelWorksWithoutScan = true, Checks = checks }, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(output, text);
            }
            catch (Exception error)
            {
                await File.WriteAllTextAsync(Path.Combine(folder, "error.txt"), error.ToString());
            }
            // The window closes whether the run succeeded or failed, so an unattended run always
            // ends.
            Microsoft.Maui.Controls.Application.Current!.CloseWindow(Window!);
        };
    }

    /// <summary>
    /// Checks are recorded in the order they pass. The first false condition stops the run, so
    /// later checks never execute.
    /// </summary>
    private void Check(bool condition, string name)
    {
        if (!condition)
            throw new InvalidOperationException(name);
        checks.Add(name);
    }

    /// <summary>
    /// This is a depth-first, pre-order walk. Each child is yielded before its own descendants.
    /// </summary>
    private static IEnumerable<IVisualTreeElement> All(IVisualTreeElement view)
    {
        foreach (var child in view.GetVisualChildren())
        {
            yield return child;
            foreach (var grand in All(child))
                yield return grand;
        }
    }

    /// <summary>
    /// Single throws if the caption is missing or duplicated. That also tests that exactly one
    /// approve button exists.
    /// </summary>
    private static GlossyButton Approve(AgeVerificationPage page) =>
        All(page).OfType<GlossyButton>().Single(x => x.Caption == "Approve & add item");

#if WINDOWS
    private static IEnumerable<Microsoft.UI.Xaml.DependencyObject> NativeChildren(
        Microsoft.UI.Xaml.DependencyObject root)
    {
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var grand in NativeChildren(child))
                yield return grand;
        }
    }
#endif

    /// <summary>
    /// The most recently opened popup is assumed to be this picker's calendar, so the picker must
    /// have been opened just before this call.
    /// </summary>
#if WINDOWS
    private void CheckCalendarMonth(Microsoft.UI.Xaml.Controls.CalendarDatePicker picker, DateOnly date, string name)
    {
        var popup = Microsoft.UI.Xaml.Media.VisualTreeHelper
            .GetOpenPopupsForXamlRoot(picker.XamlRoot).Last();
        // The current culture is used because the native calendar header is rendered in the user's
        // culture, not the invariant one.
        var expected = date.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        var text = NativeChildren(popup.Child)
            .OfType<Microsoft.UI.Xaml.Controls.TextBlock>()
            .Select(x => x.Text.Replace("\u200e", "").Replace("\u200f", ""))
            .ToArray();
        Check(text.Contains(expected), name);
    }
#endif

    private static Entry Birth(AgeVerificationPage page) => All(page).OfType<Entry>().Single();

    private static void Click(IVisualTreeElement root, string caption) =>
        All(root).OfType<Button>().Single(x => SemanticProperties.GetDescription(x) == caption).SendClicked();

    private static string SampleId(DateOnly birth, DateOnly expires, bool canada = false)
    {
        // Canadian samples use year-month-day and the others use month-day-year. The parser must
        // accept both orders for the DBB and DBA fields.
        var format = canada ? "yyyyMMdd" : "MMddyyyy";
        var data = "DLDAQSAMPLEONLY\nDBB" + birth.ToString(format, CultureInfo.InvariantCulture) +
                   "\nDBA" + expires.ToString(format, CultureInfo.InvariantCulture) +
                   "\nDCG" + (canada ? "CAN" : "USA") + "\n\r";
        // The data length is written as exactly four digits, for example 85 becomes "0085". It is
        // computed after the data is fully built, so the prefix always matches the appended text.
        return "@\n\u001e\rANSI 636000100001DL0031" + data.Length.ToString("0000") + data;
    }

    private async Task Verify(string folder)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var page = new AgeVerificationPage("AGE-RESTRICTED ITEM", 21, "LIQUOR · Department 3");
        var shown = ShowDialogAsync(page);
        // A short delay lets the dialog load and lay out before its controls are inspected.
        await Task.Delay(200);
        Check(!Approve(page).IsEnabled && !page.Answer.IsCompleted,
            "An empty age dialog never approves a default calendar date");
        await Capture(folder, "age-ready.png");
        var resultPanel = All(page).OfType<Border>().Single(
            x => SemanticProperties.GetDescription(x) == "Age verification result");
        var initialResultHeight = resultPanel.Height;
        var calendar = All(page).OfType<DatePicker>().Single();
        Check(calendar.Date is null, "Calendar starts empty");
        var editor = All(page).OfType<Editor>().Single();
        var progress = All(page).OfType<ProgressBar>().Single();
        Check(editor.MaxLength == int.MaxValue, "The scanner editor has no configured character limit");
        Check(Birth(page).IsReadOnly && !calendar.IsEnabled && editor.IsEnabled && !progress.IsVisible,
            "The dialog starts with exclusive scanner capture and manual date editing disabled");
        Click(page, "Manual entry");
        Check(!Birth(page).IsReadOnly && calendar.IsEnabled && !editor.IsEnabled,
            "Explicit Manual entry enables the date controls without scanner focus stealing");
#if WINDOWS
        var nativeCalendar = calendar.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.CalendarDatePicker;
        if (nativeCalendar is not null)
        {
            nativeCalendar.IsCalendarOpen = true;
            await Task.Delay(200);
            Check(nativeCalendar.IsCalendarOpen,
                "The native birth-date calendar opens without closing the age dialog");
            if (Microsoft.UI.Xaml.Media.VisualTreeHelper
                .GetOpenPopupsForXamlRoot(nativeCalendar.XamlRoot).LastOrDefault()?.Child is { } popup)
                await CaptureElement(popup, folder, "age-calendar.png");
            CheckCalendarMonth(nativeCalendar,
                PosAgeCheck.BirthDateCutoff(today, 21),
                "Calendar initially shows the month 21 years ago");
            Check(calendar.Date is null && !Approve(page).IsEnabled,
                "Opening the cutoff month does not select or approve a birth date");
            nativeCalendar.IsCalendarOpen = false;
        }
        else
        {
            throw new InvalidOperationException("The birth date calendar is unavailable.");
        }
#endif
        // This sets a birth date exactly 21 years back, so today is the birthday. The next step
        // moves it one day later, which makes the customer still 20.
        calendar.Date = today.AddYears(-21).ToDateTime(TimeOnly.MinValue);
        await Task.Delay(80);
        Check(Approve(page).IsEnabled && Birth(page).Text == today.AddYears(-21).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            "Calendar selection fills the birth date and checks the configured age");
        Birth(page).Text = today.AddYears(-21).AddDays(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        Check(!Approve(page).IsEnabled, "A birthday tomorrow cannot approve today's restricted item");
        page.ReceiveBarcode(SampleId(today.AddYears(-18), today.AddYears(5)));
        Check(!Approve(page).IsEnabled && !page.Answer.IsCompleted,
            "Scanned underage ID leaves the item unapproved");
        await Capture(folder, "age-underage.png");
        // The ID expires today. Expiry on the current date counts as expired and blocks approval.
        page.ReceiveBarcode(SampleId(today.AddYears(-30), today));
        Check(!Approve(page).IsEnabled,
            "Expiration on the current date follows the original AGECHECK rejection");
        Check(!Birth(page).IsEnabled && !calendar.IsEnabled,
            "An expired ID cannot be bypassed through the manual date controls");
        await Capture(folder, "age-expired.png");
        Check(Math.Abs(resultPanel.Height - initialResultHeight) < 1,
            "The expired ID message uses the same result area height as the initial state");
        Birth(page).Text = today.AddYears(-40).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        Check(!Approve(page).IsEnabled,
            "Changing a date programmatically cannot approve an expired identification");
        Click(page, "Scan again");
        // An unreadable rescan after a reset must not lift the expired block that came before it.
        page.ReceiveBarcode("invalid");
        Birth(page).Text = today.AddYears(-40).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        Check(!Approve(page).IsEnabled,
            "Reset and an invalid rescan preserve the expired ID block");
        page.ReceiveBarcode(SampleId(today.AddYears(-30), today.AddYears(5), true));
        Check(Approve(page).IsEnabled && !page.Answer.IsCompleted,
            "Canadian ID shows the result but still requires cashier approval");
        Check(Birth(page).IsEnabled && All(page).OfType<GlossyButton>()
            .Single(x => x.Caption == "Manual entry").IsEnabled,
            "A new unexpired ID clears the expiration block");
        Check(Birth(page).IsReadOnly && !calendar.IsEnabled && editor.IsEnabled,
            "Receiving an ID returns input to the scanner capture field");
        Check(All(page).OfType<Label>().Any(
                x => x.Text.Contains("Age: 30 years") && x.Text.Contains("Birth date:") &&
                    x.Text.Contains("Expiration date:")),
            "The scan result displays age, birth date and expiration together");
        await Capture(folder, "age-approved.png");
        Check(Math.Abs(resultPanel.Height - initialResultHeight) < 1,
            "The successful ID message does not enlarge the result area");
        // The invalid code also empties the birth date, so no earlier approval survives.
        page.ReceiveBarcode("123456789");
        Check(!Approve(page).IsEnabled && Birth(page).Text == "",
            "An invalid rescan clears a previous approval");
        // This legacy string has no country field and mixes the two date orders. The parser must
        // infer each order on its own.
        page.ReceiveBarcode("?DBA" + today.AddYears(4).ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
            "?DBB" + today.AddYears(-25).ToString("MMddyyyy", CultureInfo.InvariantCulture) + "?");
        Check(Approve(page).IsEnabled && !page.Answer.IsCompleted,
            "Legacy DBB/DBA scan reads both date formats without country and still requires approval");
        page.ReceiveBarcode("DBA" + today.ToString("MMddyyyy", CultureInfo.InvariantCulture) +
            "DBB" + today.AddYears(-25).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        Check(!Approve(page).IsEnabled, "Legacy scan expiring today cannot approve the item");
        Click(page, "Scan again");
        var formattedScan = SampleId(today.AddYears(-25), today.AddYears(4));
        // Removing the record separator and turning carriage returns into line feeds imitates how
        // a keyboard-wedge scanner types the same payload.
        editor.Text = formattedScan.Replace("\u001e", "").Replace("\r", "\n");
        // The 2300 ms waits are longer than the scanner capture wait, so the page has already
        // evaluated and cleared the editor when the check runs. Shorter delays would read a
        // half-processed state.
        await Task.Delay(2300);
        Check(Approve(page).IsEnabled && editor.Text == "",
            "Keyboard scanners that retain the ANSI header and line separators still read the ID");
        Click(page, "Scan again");
        // Five is the length of "ANSI ", so this keeps only what follows the header. Stripping the
        // line breaks then gives one unbroken run of fields.
        editor.Text = formattedScan[(formattedScan.IndexOf("ANSI ", StringComparison.Ordinal) + 5)..]
            .Replace("\r", "").Replace("\n", "");
        await Task.Delay(2300);
        Check(Approve(page).IsEnabled && editor.Text == "",
            "Keyboard scanner input without ANSI header or line separators is evaluated locally and its raw ID is cleared");
        editor.Text = "\r\n";
        // The bare Enter suffix arrives after a successful read. The birth date must still match
        // the earlier scan, not be reset to empty.
        await Task.Delay(600);
        Check(Approve(page).IsEnabled && Birth(page).Text == today.AddYears(-25).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            "A delayed scanner Enter suffix cannot replace a successful ID reading with an empty-code error");
        page.ReceiveBarcode("\r\n\t");
        Check(Approve(page).IsEnabled,
            "A terminator-only device callback does not invalidate the accepted ID");
        Click(page, "Scan again");
#if WINDOWS
        var nativeEditor = (Microsoft.UI.Xaml.Controls.TextBox)editor.Handler!.PlatformView!;
#else
        var nativeEditor = editor;
#endif
        var compact = formattedScan[(formattedScan.IndexOf("ANSI ", StringComparison.Ordinal) + 5)..]
            .Replace("\r", "").Replace("\n", "");
        // The cut lands three characters into the birth date, since "DBB" is 3 long and 6 is
        // added. The first fragment therefore holds an incomplete date field that must not be
        // evaluated yet.
        var split = compact.IndexOf("DBB", StringComparison.Ordinal) + 6;
        nativeEditor.Text = compact[..split];
        // 800 ms is meant to act as a reader pause. The fragment must still be sitting in the
        // editor afterwards, so this delay has to stay below the page's completion timeout.
        await Task.Delay(800);
        Check(!Approve(page).IsEnabled && editor.Text == compact[..split],
            "A reader pause keeps an incomplete native input fragment until the remaining ID arrives");
#if WINDOWS
        Check(progress.IsVisible &&
            progress.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar { IsIndeterminate: true },
            "The progress bar animates while the native scanner is receiving an incomplete ID");
#endif
        await Capture(folder, "age-reading.png");
        nativeEditor.Text += compact[split..];
        await Task.Delay(1000);
        Check(!Approve(page).IsEnabled && editor.Text.Contains("DBA"),
            "Receiving DOB and expiration alone does not finish a scan while further fields may still arrive");
        Check(progress.IsVisible,
            "The progress bar stays visible between scanner bursts until completion");
        // 12000 filler characters make the final burst far longer than a typical field. This
        // checks that the joined input is still parsed without a length limit, consistent with the
        // earlier MaxLength check.
        nativeEditor.Text += "DAG" + new string('X', 12000) + "DCGUSA\r\n";
        await Task.Delay(2300);
        Check(Approve(page).IsEnabled && editor.Text == "",
            "The completed native scanner fragments are joined and validated once");
        Check(!progress.IsVisible,
            "The progress bar ends only after the complete ID has been evaluated");
        nativeEditor.Text = "123456789";
        await Task.Delay(2300);
        Check(!Approve(page).IsEnabled && editor.Text == "" && !progress.IsVisible,
            "A new invalid scan disables an earlier approval and exits the bounded capture wait");
        // An incomplete fragment is left pending on purpose, so Manual entry has a capture to
        // cancel.
        nativeEditor.Text = compact[..split];
        await Task.Delay(100);
        Click(page, "Manual entry");
        Check(!progress.IsVisible && editor.Text == "" && !editor.IsEnabled && !Birth(page).IsReadOnly,
            "Manual entry explicitly cancels an incomplete capture and its waiting bar");
        Click(page, "Use scanner");
        Check(editor.IsEnabled && Birth(page).IsReadOnly && !calendar.IsEnabled && !Approve(page).IsEnabled,
            "Use scanner restores exclusive capture without retaining a manual approval");
        nativeEditor.Text = compact;
        await Task.Delay(2300);
        Check(Approve(page).IsEnabled, "The scanner can recover after an invalid input without closing the POS");
        Click(page, "Approve & add item");
        await shown.WaitAsync(TimeSpan.FromSeconds(2));
        // The expected answer of 25 matches the birth date from formattedScan.
        Check((await page.Answer) == 25 && Birth(page).Text == "",
            "Approval returns only age and clears dates from the closed dialog");

        var cancel = new AgeVerificationPage("CANCEL TEST", 18, "");
        var cancelShown = ShowDialogAsync(cancel);
        await Task.Delay(80);
        Click(cancel, "Manual entry");
#if WINDOWS
        var otherCalendar = (Microsoft.UI.Xaml.Controls.CalendarDatePicker)All(cancel).OfType<DatePicker>().Single()
            .Handler!.PlatformView!;
        otherCalendar.IsCalendarOpen = true;
#endif
        await Task.Delay(200);
#if WINDOWS
        CheckCalendarMonth(otherCalendar,
            PosAgeCheck.BirthDateCutoff(today, 18),
            "Calendar follows a department requiring 18 years");
        otherCalendar.IsCalendarOpen = false;
#endif
        await Task.Delay(300);
        Birth(cancel).Text = today.AddYears(-40).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
#if WINDOWS
        otherCalendar.IsCalendarOpen = true;
#endif
        await Task.Delay(200);
#if WINDOWS
        CheckCalendarMonth(otherCalendar, today.AddYears(-40),
            "Reopening the calendar keeps the customer's entered birth month");
        otherCalendar.IsCalendarOpen = false;
#endif
        cancel.ReceiveBarcode(SampleId(today.AddYears(-30), today.AddYears(5)));
        Click(cancel, "Cancel item");
        await cancelShown;
        // ReceiveBarcode returns false after the dialog closes, which shows that late scanner data
        // is ignored.
        Check((await cancel.Answer) is null && !cancel.ReceiveBarcode(SampleId(today.AddYears(-30), today.AddYears(5))),
            "Cancel exits immediately and ignores late scanner data");

        var authorizationRequests = 0;
        var authorized = new AgeVerificationPage(
            "MANAGER EXCEPTION TEST",
            21,
            "Sample department",
            (pin, _) =>
            {
                authorizationRequests++;
                return Task.FromResult(pin == "SampleOnly42");
            });
        var authorizedShown = ShowDialogAsync(authorized);
        await Task.Delay(100);
        // The expiry is yesterday, so the ID starts blocked and only manager authorization can
        // open it.
        authorized.ReceiveBarcode(SampleId(today.AddYears(-30), today.AddDays(-1)));
        Check(!Approve(authorized).IsEnabled && authorized.ManagerAuthorizedAt is null,
            "An expired ID starts blocked before manager authorization");
        Click(authorized, "Manager authorization");
        await Task.Delay(100);
        var manager = All(this).OfType<ManagerApprovalPage>().Single();
        await Capture(folder, "age-manager.png");
        Click(manager, "ENTER");
        await Task.Delay(80);
        // The zero request count shows that an empty PIN never reaches the authorization callback.
        Check(authorizationRequests == 0 && !manager.Answer.IsCompleted && authorized.ManagerAuthorizedAt is null,
            "An empty Master PIN cannot request or receive authorization");
        manager.ReceiveBarcode("incorrect");
        await Task.Delay(80);
        Check(!manager.Answer.IsCompleted && !authorized.Answer.IsCompleted && authorized.ManagerAuthorizedAt is null,
            "An incorrect Master PIN cannot approve an age exception");
        Click(manager, "Exit");
        await Task.Delay(100);
        Check(!authorized.Answer.IsCompleted && authorized.ManagerAuthorizedAt is null && !Approve(authorized).IsEnabled,
            "Leaving manager authorization retains the expired ID block");
        Click(authorized, "Manager authorization");
        await Task.Delay(100);
        manager = All(this).OfType<ManagerApprovalPage>().Single();
        var pinEntry = All(manager).OfType<Entry>().Single();
        Check(pinEntry.IsPassword && !pinEntry.IsReadOnly && pinEntry.MaxLength == 20,
            "Store Setup Master PIN input is masked and supports its configured password length");
        pinEntry.Text = "SampleOnly42";
        Click(manager, "ENTER");
        await authorizedShown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(authorized.ManagerAuthorizedAt is not null && (await authorized.Answer) == 30 && pinEntry.Text == "",
            "A correct Master PIN grants one explicit exception without falsifying age or retaining the PIN");

        // Asynchronous continuations keep SetResult from running the page's handler inline, before
        // the delay and check below.
        var pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var late = new AgeVerificationPage(
            "LATE AUTHORIZATION TEST",
            21,
            "",
            (_, _) => pending.Task);
        var lateShown = ShowDialogAsync(late);
        await Task.Delay(100);
        late.ReceiveBarcode(SampleId(today.AddYears(-30), today.AddDays(-1)));
        Click(late, "Manager authorization");
        await Task.Delay(100);
        manager = All(this).OfType<ManagerApprovalPage>().Single();
        manager.ReceiveBarcode("SampleOnly42");
        // Exit comes before the pending result completes, so a true result that arrives afterwards
        // must be ignored.
        Click(manager, "Exit");
        await Task.Delay(100);
        pending.SetResult(true);
        await Task.Delay(100);
        Check(late.ManagerAuthorizedAt is null && !late.Answer.IsCompleted,
            "A late PIN response after Exit cannot authorize the item");
        Click(late, "Cancel item");
        await lateShown;

        var unavailable = new AgeVerificationPage(
            "AUTHORIZATION FAILURE TEST",
            21,
            "",
            (_, _) => Task.FromException<bool>(new IOException("Simulated unavailable authorization")));
        var unavailableShown = ShowDialogAsync(unavailable);
        await Task.Delay(100);
        unavailable.ReceiveBarcode(SampleId(today.AddYears(-30), today.AddDays(-1)));
        Click(unavailable, "Manager authorization");
        await Task.Delay(100);
        manager = All(this).OfType<ManagerApprovalPage>().Single();
        manager.ReceiveBarcode("SampleOnly42");
        await Task.Delay(100);
        Check(!manager.Answer.IsCompleted && unavailable.ManagerAuthorizedAt is null && !unavailable.Answer.IsCompleted,
            "An unavailable Master PIN service leaves the item blocked and the modal responsive");
        Click(manager, "Exit");
        await Task.Delay(100);
        Click(unavailable, "Cancel item");
        await unavailableShown;

        var exception = new AgeVerificationPage(
            "MANUAL EXCEPTION TEST",
            21,
            "",
            (pin, _) => Task.FromResult(pin == "SampleOnly42"));
        var exceptionShown = ShowDialogAsync(exception);
        await Task.Delay(100);
        Click(exception, "Manager authorization");
        await Task.Delay(100);
        manager = All(this).OfType<ManagerApprovalPage>().Single();
        manager.ReceiveBarcode("SampleOnly42");
        await exceptionShown;
        // With no scan, the answer is 0 rather than an invented age.
        Check(exception.ManagerAuthorizedAt is not null && (await exception.Answer) == 0,
            "Explicit Master PIN approval allows an exception without inventing a birth date or age");

        await Pos01Page.VerifyAgeAuthorizationPreview(Window!, folder, Check);
    }

    private async Task Capture(string folder, string name)
    {
        // The page's native element is refreshed with UpdateLayout before rendering, so the
        // capture reflects the latest control state.
#if WINDOWS
        var native = (Microsoft.UI.Xaml.UIElement)Handler!.PlatformView!;
        native.UpdateLayout();
        await CaptureElement(native, folder, name);
#endif
    }

#if WINDOWS
    internal static async Task CaptureElement(Microsoft.UI.Xaml.UIElement native, string folder, string name)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(native);
        // The file is created, or overwritten, before encoding. Disposal at the end of the method
        // closes it after FlushAsync.
        using var stream = File.Create(Path.Combine(folder, name));
        using var random = stream.AsRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,
            random);
        // The pixels come back as BGRA8 premultiplied, which matches the format passed to
        // SetPixelData. The 96 DPI is fixed metadata only.
        var pixels = await bitmap.GetPixelsAsync();
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight,
            96,
            96,
            pixels.ToArray());
        await encoder.FlushAsync();
    }
#endif
}
