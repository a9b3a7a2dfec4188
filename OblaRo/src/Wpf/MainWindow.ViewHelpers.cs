/*
 * Builds pieces of the main POS window and formats text for it. Fixed-width printed output comes
 * from 42-character dividers and name/value fields. Totals rows register their value and reference
 * text blocks in _summaryValues by key, so later code can update the figures. Two static routines
 * drive the customer display through a helper executable installed under Devices\CustomerDisplay.
 * The test routine publishes a test image and polls the client until it confirms, reports an error
 * or 20 seconds pass, and the preparation routine runs the same helper elevated in a separate
 * process. The nested records wrap data for list rows.
 */
namespace OblaRo.Wpf;
using System; using System.Collections.Frozen; using System.Collections.Generic; using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Media; using System.Windows.Media.Imaging; using OblaRo.Core; using OblaRo.Connection; using OblaRo.Kitchen; using OblaRo.Sync;
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only while the window is not closing, the given session is still the current one, the
    /// cart is ready and its sale id matches; object.Equals also treats two nulls as a match.
    /// </summary>
    private bool IsCurrentSale(OriginalPosSession original, object saleId) { return !_closing && _original == original && _cart.Ready && object.Equals(_cart.Current.Header.SaleId, saleId); }
    internal static PosGrid CreateMachineGrid() { return Ui.Grid("*", "2.7*,1.2*,1*,1.4*", 9, -1); }
    /// <summary>
    /// 42 is the 14-column name plus the 28-column value used by AppendField.
    /// </summary>
    private static void AppendDivider(StringBuilder output, char value = '-') { output.AppendLine(new string(value, 42)); }
    /// <summary>
    /// Names are padded to 14 but not cut, so a longer name pushes the line past 42 characters;
    /// only the value is cut to 28.
    /// </summary>
    private static void AppendField(StringBuilder output, string name, string value) { output.Append(name.PadRight(14)); output.AppendLine(value.Length > 28 ? value.Substring(0, 28) : value); }

    /// <summary>
    /// Only the exact 14-digit yyyyMMddHHmmss form is converted; any other input, including null,
    /// is returned as given. The output uses the current culture's date separator and AM/PM
    /// designators.
    /// </summary>
    internal static string FormatTimestamp(string value) { return DateTime.TryParseExact(value, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsed) ? parsed.ToString("MM/dd/yyyy hh:mm:ss tt") : value; }
    internal static void SetButtonText(Button button, string value)
    {
        // Plain string content is replaced outright.
        if (button.Content is string) { button.Content = value; return; }
        // Otherwise only the first TextBlock directly inside a Panel is changed; nested or other
        // content is left as it was.
        if (button.Content is Panel panel) foreach (object child in panel.Children) if (child is TextBlock text) { text.Text = value; return; }
    }
    /// <summary>
    /// Device failures come back as (false, detail) rather than exceptions; a missing helper and
    /// cancellation still throw.
    /// </summary>
    internal static async Task<(bool Accepted, string Detail)> TestCustomerDisplayAsync(StationDeviceSnapshot current, CancellationToken cancellation)
    {
        string executable = System.IO.Path.Combine(AppContext.BaseDirectory, "Devices", "CustomerDisplay", "OblaRo.CustomerDisplay.exe");
        if (!System.IO.File.Exists(executable)) throw new System.IO.FileNotFoundException("The installed customer-display helper is missing.", executable);
        // A fresh folder per run keeps tests from sharing files; the finally block removes it.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OblaRo-display-maintenance-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(folder);
        // The boolean argument is true only when the PRINTER setting equals 2.
        var display = new CustomerDisplayClient(executable, folder, current.Text("PRINTERNAME"), current.Number("PRINTER") == 2, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(30), (string[])null, "OblaRo");
        try
        {
            display.Publish(CustomerDisplayView.GraphicTest("OblaRo"));
            // The deadline is checked every 100 ms, so a test lasts at most about 20 seconds plus
            // the last poll.
            DateTimeOffset until = DateTimeOffset.UtcNow.AddSeconds(20);
            while (DateTimeOffset.UtcNow < until)
            {
                cancellation.ThrowIfCancellationRequested();
                var state = display.State;
                // Success needs both the Active state and at least one confirmation.
                if (state.State == "Active" && state.Confirmed > 0) return (true, $"DSP-A01 confirmed · {state.PrinterName} · {state.PrinterPort} · POS for .NET and the test image responded");
                if (state.HasError) return (false, state.Detail);
                // Cancellation during the delay throws as well, ending the loop the same way.
                await Task.Delay(100, cancellation);
            }
            return (false, $"The DSP-A01 did not confirm the test image. {display.State.Detail}");
        }
        finally
        {
            // Stop runs on every exit path, including errors and cancellation.
            display.Stop();
            // Waiting for completion is capped at 3 seconds and any failure is ignored, so cleanup
            // cannot replace the result.
            try { await display.Completion.WaitAsync(TimeSpan.FromSeconds(3)); } catch (Exception) { }
            // The folder is deleted only after the client is stopped; a failed delete is ignored
            // and leaves it in the temp directory.
            try { System.IO.Directory.Delete(folder, true); } catch (Exception) { }
        }
    }
    /// <summary>
    /// Case-insensitive substring match, so broad words such as "access" match any message that
    /// contains them.
    /// </summary>
    internal static bool IsDisplayPreparationError(string message) { return message.Contains("native", StringComparison.OrdinalIgnoreCase) || message.Contains("administrator", StringComparison.OrdinalIgnoreCase) || message.Contains("internal display connection", StringComparison.OrdinalIgnoreCase) || message.Contains("logical display name", StringComparison.OrdinalIgnoreCase) || message.Contains("access", StringComparison.OrdinalIgnoreCase); }
    internal static async Task PrepareCustomerDisplayAsync(CancellationToken cancellation)
    {
        string executable = System.IO.Path.Combine(AppContext.BaseDirectory, "Devices", "CustomerDisplay", "OblaRo.CustomerDisplay.exe");
        // Keep elevation out of the POS process. Windows displays
        // its own trusted consent prompt; declining or cancelling it
        // must leave the POS application running normally.
        using System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable, "--prepare-display-queues") { UseShellExecute = true, Verb = "runas", WorkingDirectory = System.IO.Path.GetDirectoryName(executable) }) ?? throw new System.IO.IOException("Windows could not start DSP-A01 preparation.");
        // Cancelling ends the wait but does not stop the elevated process.
        await process.WaitForExitAsync(cancellation);
        // Any nonzero exit code counts as failure.
        if (process.ExitCode != 0) throw new System.IO.IOException("DSP-A01 preparation was not completed. Check its power, USB cable and Windows administrator permission.");
    }
    private void ShowDeviceNotice(string message) { Notice(message); }

    // WPF has no native Android-style hint label. Keep it visually inside
    // the outlined field (including its padding and vertical center), then
    // hide it while the user is typing. The caller owns the returned input.
    internal static TextBox CreateHintedInput(string placeholder, double font, int max, out TextBlock hint)
    {
        // Only the TextBox is returned. The caller must place the hint over it in the same cell
        // and keep it in step with UpdateHint.
        var input = new TextBox { FontSize = font, MaxLength = max, MinHeight = 44 };
        PaintEditor(input);
        Ui.SetCornerRadius(input, new CornerRadius(7));
        hint = Ui.Text(placeholder, font, false, "Muted");
        hint.Margin = new Thickness(12, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        // Clicks pass through the hint to the TextBox underneath.
        hint.IsHitTestVisible = false;
        return input;
    }
    /// <summary>
    /// Hidden keeps the hint's layout space. It must be called after each text change, because
    /// nothing here subscribes to the input.
    /// </summary>
    internal static void UpdateHint(TextBox input, TextBlock hint) { hint.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden; }

    /// <summary>
    /// Amounts use invariant two-decimal formatting. Ready shows as PREAUTH, Settled as POSTAUTH
    /// and any other state upper-cased.
    /// </summary>
    private static TipRow ToTipRow(SavedTipAuthorization row) { return new TipRow(row, row.Invoice, "**** " + row.LastFour, row.OriginalReference, "$" + row.Purchase.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), "$" + row.Tip.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), "$" + row.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), row.State == "Ready" ? "PREAUTH" : row.State == "Settled" ? "POSTAUTH" : row.State.ToUpperInvariant()); }
    /// <summary>
    /// Registers a null reference, so keys from this path have a single text block; reusing a key
    /// replaces the earlier entry.
    /// </summary>
    private TextBlock CreateSummaryValue(string key, double size = 16, bool bold = false) { var value = Ui.Text("0.00", size, bold, "Ink"); value.TextAlignment = TextAlignment.Right; _summaryValues[key] = (value, null); return value; }
    private Grid CreateSummaryRow(string caption, string key, double size = 16, bool bold = false) { var row = Ui.Grid("Auto", "*,Auto", 6, -1); Ui.Put(row, Ui.Text(caption, size, true, "Ink"), 0, 0); Ui.Put(row, CreateSummaryValue(key, size, bold), 0, 1); return row; }
    private void PlaceInRows(Grid rows, UIElement element, int row, int column, int span = 1) { Grid.SetRow(element, row); Grid.SetColumn(element, column); Grid.SetColumnSpan(element, span); rows.Children.Add(element); }
    /// <summary>
    /// The dual-price totals columns that AddSummaryRow fills: the value (7) and the reference (8).
    /// </summary>
    private enum SummaryColumn { DualCashDiscount = 7, DualRegularPrice = 8 }
    /// <summary>
    /// Cart source columns (BuildCartColumns) that change visual slot with dual pricing: quantity,
    /// price, total and the tax flag, so that price and total stand under the cash-discount and
    /// regular-price totals (slots 7 and 8) and the hidden tax flag takes the empty slot 5.
    /// </summary>
    private enum CartColumn { FoodStampsSwitch = 5, SecondAmount = 6, SecondTaxes = 7, DiscountSwitch = 8 }
    /// <summary>
    /// Each call appends a new auto-height row. The caption spans columns 0 to 6, and the value and
    /// reference go in columns 7 and 8, as SummaryColumn names them.
    /// </summary>
    private void AddSummaryRow(Grid rows, string key, string caption, bool bold = false) 
    { 
        int row = rows.RowDefinitions.Count; 
        rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); 
        // Bold rows use larger sizes, 22 for the caption and 26 for the figures, against 15 for
        // normal rows.
        var name = Ui.Text(caption, bold ? 22 : 15, bold, "Ink"); 
        name.Margin = new Thickness(7, 0, 7, 4); 
        PlaceInRows(rows, name, row, 0, 7); 
        var value = Ui.Text("0.00", bold ? 26 : 15, bold, "Ink"); 
        var reference = Ui.Text("0.00", bold ? 26 : 15, bold, "Ink"); 
        value.TextAlignment = reference.TextAlignment = TextAlignment.Right; 
        value.Margin = reference.Margin = new Thickness(7, 0, 7, 4); 
        PlaceInRows(rows, value, row, 7); 
        PlaceInRows(rows, reference, row, 8); 
        // Both blocks are stored under the key so that later updates can set the value and the
        // reference figures together.
        _summaryValues[key] = (value, reference); 
    }
    private sealed record CatalogBrowserRow(OblaRo.Connection.CatalogItemSummary Item)
    {
        public string Barcode => Item.Barcode;
        public string Description => Item.Description;
        /// <summary>
        /// A blank reference shows as an em dash.
        /// </summary>
        public string Reference => String.IsNullOrWhiteSpace(Item.Reference) ? "—" : Item.Reference;
        public string Price => Item.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// A missing markup shows as 0.00%, not a dash.
        /// </summary>
        public string Markup => Item.Markup.GetValueOrDefault().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// On-hand keeps up to two decimals and drops trailing zeros, so 3.50 shows as 3.5.
        /// </summary>
        public string Balance => Item.OnHand?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
        public string CaseCost => Item.CaseCost?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    }
    private sealed record CustomerChoice(PracticeCustomerSearch Search, PosCustomer Customer);
    /// <summary>
    /// Only Reading can change after creation; the frame and text blocks are fixed when the card is
    /// built.
    /// </summary>
    private sealed class HealthCard
    {
        internal required string Id { get; init; }
        internal required string Label { get; init; }
        internal required Border Frame { get; init; }
        internal required TextBlock State { get; init; }
        internal required TextBlock Detail { get; init; }
        internal DeviceHealthReading Reading { get; set; }
    }
    private sealed record RemoteSupportState(bool DeskInstalled, bool DeskRunning, bool ClientRunning, bool WebConnected, bool WebWaiting, string WebDetail);
    private sealed record HoldName(string Value);
    private sealed record KitchenDiscoveryChoice(KitchenDiscoveredDisplay Display)
    {
        /// <summary>
        /// Joins the display name and endpoint with a middle dot for list display.
        /// </summary>
        public string Caption => Display.DisplayName + " · " + Display.Endpoint;
    }
    private sealed partial class CartRemovedDecorationConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Lines with Borrador equal to 1 get a strikethrough; any other value or
            // non-DetailLine input gets no decoration.
            return value is DetailLine line && line.Borrador == 1 ? TextDecorations.Strikethrough : null;
        }
    }
}
