/*
 * Runs the built customer-display helper as a child process through Station and Helper and talks
 * to it over its line protocol. The helper first writes READY with a base64 device description,
 * then answers each accepted FRAME with OK and the frame id and each PING with PONG; a refused
 * frame or display gets an ERROR line. Each test first writes the station files that represent the
 * line display, its screen and the colour screen's command log, and checks them after the helper
 * exits. The helper exits with 0 once input closes normally, 1 after an ERROR and 2 for refused
 * arguments.
 */
using static OblaRo.CustomerDisplay.Tests.Station;

namespace OblaRo.CustomerDisplay.Tests;

// The display session as CustomerDisplayClient runs it for a display on its own USB connection:
// --logical-base64 L --printer-base64 P --direct-usb, then FRAME and PING lines.
public class DisplaySessionTests
{
    /// <summary>
    /// One line display entry in the station's tab-separated form: service object, hardware path
    /// and logical name.
    /// </summary>
    const string Seiko = "SII DSP-A01 Line Display\tUSB\\VID_0619&PID_0136\\A1\tCustomerDisplay";

    /// <summary>
    /// Builds the argument list for a direct USB session; an empty logical name is passed as an
    /// empty base64 value, and with it the helper uses the single configured DSP-A01.
    /// </summary>
    static string[] Direct(string logical = "") => ["--logical-base64", B64(logical), "--printer-base64", B64("Receipt"), "--direct-usb"];

    static string Graphic(string state, string text)
    {
        // A graphic frame is GFX1 followed by 22 newline-separated fields: field 0 is the store
        // name, field 20 the state and field 21 the 320-character text screen.
        var values = Enumerable.Repeat("", 22).ToArray();
        values[0] = "Corner Shop"; values[20] = state; values[21] = text;
        return "GFX1\n" + string.Join("\n", values);
    }

    [Fact]
    public void FramesReachTheLineDisplayAndHeartbeatsAreAnswered()
    {
        using var station = new Station();
        station.LineDisplays(Seiko);
        using var helper = station.Start(Direct());
        Assert.Equal("READY\t" + B64("DSP-A01 · POS for .NET · 40 x 8 · Direct USB"), helper.Read());

        // Eight rows of 39 characters plus a bar give 40 columns each, and concatenated they make
        // 320 characters, the whole 40 x 8 screen.
        var rows = Enumerable.Range(1, 8).Select(row => $"Row {row}".PadRight(39) + "|").ToArray();
        helper.Send($"FRAME\t41\t{B64(string.Concat(rows))}");
        Assert.Equal("OK\t41", helper.Read());
        Assert.Equal(rows, station.Screen());

        // A graphic frame on a text display shows its 40 x 8 text screen, field 21.
        helper.Send($"FRAME\t42\t{B64(Graphic("paid", "THANK YOU".PadRight(320, '.')))}");
        Assert.Equal("OK\t42", helper.Read());
        // The 320-character text is laid out row by row, so row 0 holds its first 40 characters.
        Assert.Equal("THANK YOU".PadRight(40, '.'), station.Screen()[0]);

        helper.Send("PING");
        Assert.Equal("PONG", helper.Read());
        // A heartbeat is answered without redrawing, so the screen still shows the last frame.
        Assert.Equal("THANK YOU".PadRight(40, '.'), station.Screen()[0]);

        // Closing input ends the session normally and leaves the display cleared.
        Assert.Equal(0, helper.Exit());
        Assert.All(station.Screen(), row => Assert.Equal(new string(' ', 40), row));
    }

    [Fact]
    public void AColourSessionDrawsTheGraphicFrameThroughTheDisplaySdk()
    {
        using var station = new Station();
        station.LineDisplays(Seiko);
        station.ColourDisplays("Direct USB");
        // --modern with a store name selects the colour screen, which the display SDK reaches
        // because the printer "Direct USB" is listed with one.
        using var helper = station.Start([.. Direct(), "--modern", "--store-base64", B64("Corner Shop")]);
        Assert.Equal("READY\t" + B64("DSP-A01 · POS for .NET · 480 x 272 color · Direct USB"), helper.Read());
        // Dropping the GFX1 header makes the array indices match the field numbers; fields 1, 12
        // to 15, 17 and 18 carry the heading, one item line and the total.
        var fields = Graphic("sale", new string(' ', 320)).Split('\n')[1..];
        fields[1] = "YOUR PURCHASE"; fields[12] = "Bananas"; fields[13] = "1.25"; fields[14] = "$1.24"; fields[15] = "$1.24"; fields[17] = "Total to pay"; fields[18] = "$1.24";
        helper.Send($"FRAME\t3\t{B64("GFX1\n" + string.Join("\n", fields))}");
        Assert.Equal("OK\t3", helper.Read());
        Assert.Equal(0, helper.Exit());

        // The glyphs once, the screen, then the standby screen left at the end; every text is
        // drawn twice, solid glyphs and their edges. On the 53 columns the quantity ends at column
        // 40 and the amount at 53; a label and its value fill the row.
        var bananas = "TXT " + "Bananas".PadRight(36) + "1.25" + "$1.24".PadLeft(13);
        // The label is padded to 48 so that, with the 5-character amount, the row fills all 53
        // columns, just as the bananas row does with 36 + 4 + 13.
        var subtotal = "TXT " + "Subtotal".PadRight(48) + "$1.24";
        var total = "TXT " + "Total to pay".PadRight(48) + "$1.24";
        Assert.Equal(["FNT", "CLR", "TXT Corner Shop", "TXT Corner Shop", "TXT YOUR PURCHASE", "TXT YOUR PURCHASE", bananas, bananas,
            subtotal, subtotal, total, total,
            "CLR", "TXT Corner Shop", "TXT Corner Shop"], station.ColourCommands());
    }

    [Fact]
    public void AColourSessionDrawsAPlainTextFrameAsTextRows()
    {
        using var station = new Station();
        station.LineDisplays(Seiko);
        station.ColourDisplays("Direct USB");
        using var helper = station.Start([.. Direct(), "--modern", "--store-base64", B64("Corner Shop")]);
        Assert.StartsWith("READY\t", helper.Read());
        helper.Send($"FRAME\t4\t{B64("THANK YOU".PadRight(320))}");
        Assert.Equal("OK\t4", helper.Read());
        Assert.Equal(0, helper.Exit());

        // ColourCommands trims the 320-character padded text down to THANK YOU, which is drawn
        // twice between the font and clear commands and before the standby screen.
        Assert.Equal(["FNT", "CLR", "TXT THANK YOU", "TXT THANK YOU", "CLR", "TXT Corner Shop", "TXT Corner Shop"], station.ColourCommands());
    }

    [Theory]
    [InlineData("FRAME\t-1\t{0}", "Invalid local display message.")]
    [InlineData("FRAME\t 1\t{0}", "Invalid local display message.")]
    [InlineData("FRAME\t1\t{0}\t", "Invalid local display message.")]
    [InlineData("SHOW\t1\t{0}", "Invalid local display message.")]
    [InlineData("FRAME\t1\t{1}", "Invalid display dimensions or characters.")]
    [InlineData("FRAME\t1\t{2}", "Invalid display dimensions or characters.")]
    [InlineData("FRAME\t1\t{3}", "Invalid display dimensions or characters.")]
    [InlineData("FRAME\t1\t{4}", "Invalid display dimensions or characters.")]
    [InlineData("FRAME\t1\t{5}", "Invalid display dimensions or characters.")]
    public void AFrameLineOutsideTheRulesEndsTheSession(string format, string expected)
    {
        using var station = new Station();
        station.LineDisplays(Seiko);
        using var helper = station.Start(Direct());
        Assert.StartsWith("READY\t", helper.Read());
        // Placeholders 0 to 5 are a 320-character text, a 319-character text, a 320-character text
        // starting with é, a graphic in the open state, a graphic with a 319-character screen, and
        // a graphic with a trailing newline that adds a 23rd field. The first four rows instead
        // break the message line itself with a negative id, a space before the id, a trailing tab
        // or an unknown verb.
        helper.Send(string.Format(format,
            B64(new string('x', 320)),
            B64(new string('x', 319)),
            B64("é" + new string('x', 319)),
            B64(Graphic("open", new string('x', 320))),
            B64(Graphic("sale", new string('x', 319))),
            B64(Graphic("sale", new string('x', 320)) + "\n")));
        Assert.Contains(expected, helper.Error());
        // A refused frame ends the session with exit code 1 after the ERROR line.
        Assert.Equal(1, helper.Exit());
    }

    [Theory]
    [InlineData("", "", "No direct USB display connection is available.")]
    [InlineData(Seiko + "|" + Seiko, "", "Several DSP-A01 connections are configured.")]
    [InlineData(Seiko, "FrontDisplay", "The POS for .NET logical display name was not found.")]
    [InlineData("Other Line Display\t\tCustomerDisplay", "CustomerDisplay", "The logical name must identify a DSP-A01 LineDisplay.")]
    public void TheDisplayIsChosenOnlyWhenItIsUnambiguous(string devices, string logical, string expected)
    {
        using var station = new Station();
        // The inline data joins entries with | because each entry already uses tabs; an empty
        // string means no line displays at all.
        station.LineDisplays(devices.Length == 0 ? [] : devices.Split('|'));
        using var helper = station.Start(Direct(logical));
        Assert.Contains(expected, helper.Error());
        Assert.Equal(1, helper.Exit());
    }

    [Fact]
    public void TheNamedDisplayIsUsed()
    {
        using var station = new Station();
        station.LineDisplays("SII DSP-A01 Line Display\t\tCustomerDisplay");
        // The lower-case name still finds the entry named CustomerDisplay, whose hardware path is
        // empty.
        using var helper = station.Start(Direct("customerdisplay"));
        Assert.StartsWith("READY\t", helper.Read());
        helper.Send($"FRAME\t1\t{B64(new string('#', 320))}");
        Assert.Equal("OK\t1", helper.Read());
        // Checking row 7, the last of the eight, shows that all 320 characters reached the screen.
        Assert.Equal(new string('#', 40), station.Screen()[7]);
    }

    [Theory]
    [InlineData("")]
    [InlineData("--logical-base64||--printer-base64||--usb")]
    [InlineData("--printer-base64||--logical-base64||--direct-usb")]
    [InlineData("--logical-base64||--printer-base64||--direct-usb|--classic")]
    [InlineData("--logical-base64||--printer-base64||--via-rpf10|--modern|--store|")]
    [InlineData("--logical-base64||--printer-base64||--via-rpf10|--modern|--store-base64")]
    [InlineData("--drawer-monitor")]
    public void BadArgumentsAreRefusedBeforeAnyDeviceWork(string arguments)
    {
        using var station = new Station();
        // Splitting on | keeps empty values as empty arguments, such as the empty base64 after
        // --logical-base64.
        using var helper = station.Start(arguments.Length == 0 ? [] : arguments.Split('|'));
        Assert.Null(helper.Read());
        // No READY line is written, and exit code 2 sets argument errors apart from the device
        // errors that exit with 1.
        Assert.Equal(2, helper.Exit());
    }
}
