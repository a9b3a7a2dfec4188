// Stand-in payment terminal (device stand-in). Frames are STX, FS-separated fields, ETX and an LRC
// (XOR of the bytes after STX through ETX). Each good request is acknowledged with ACK (NAK when its
// LRC is wrong) and answered with a reply frame STX "0" FS command+1 FS version FS response code FS
// message FS fields... ETX LRC. Payments first send a status frame STX "1" FS status FS message.
// Answers come from the request: an approval carries the requested amount back, a VOID names the
// reference it voids, a balance inquiry and a WIC AUTH answer the balances left, and the report finds journal
// records by reference.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalreraTerminal;

public sealed class StandInTerminal : IDisposable
{
    private const byte Stx = 0x02, Etx = 0x03, Ack = 0x06, Nak = 0x15;
    private const char Fs = '\u001C', Us = '\u001F';
    // Wire codes: an enum member's value minus one (see 008 POSLinkCommon.Common).
    private const string Sale = "0", Return = "1", Auth = "2", PostAuth = "3", Void = "4", Balance = "5";
    private const string EdcAll = "0", EdcCredit = "1", EdcDebit = "2", EdcEbt = "3";
    private const string EbtCash = "0", EbtFood = "1", EbtWic = "2";
    private static readonly Encoding Latin1 = Encoding.Latin1;

    private readonly string serial;
    private readonly List<Record> journal = new();
    private readonly CancellationTokenSource stop = new();
    private TcpListener? listener;
    private long foodBalance = 20000, cashBalance = 10000;
    private readonly List<(string Code, long Left)> ewicBenefits = [("19,000", 400), ("02,001", 100)];

    public StandInTerminal(string serial) => this.serial = serial;

    /// <summary>Frames received, newest last (for inspection by tests).</summary>
    public List<string> Received { get; } = new();

    /// <summary>Starts listening on 127.0.0.1; port 0 picks a free port. Returns the port.</summary>
    public int Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(AcceptAsync);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        stop.Cancel();
        listener?.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener!.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    var frame = ReadFrame(stream);
                    if (frame is null) return;
                    if (!LrcOk(frame))
                    {
                        stream.WriteByte(Nak);
                        continue;
                    }
                    stream.WriteByte(Ack);
                    var text = Latin1.GetString(frame, 1, frame.Length - 3);
                    lock (journal) Received.Add(text);
                    var fields = text.Split(Fs);
                    if (fields[0] is "T00" or "T02" or "T04" && Part(Field(fields, 8), 0) == "0")
                        Send(stream, "1" + Fs + "0" + Fs + "WAITING FOR CARD");
                    Send(stream, "0" + Fs + Answer(fields));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Sends a frame and waits for the ACK, resending on NAK (three sends at most).</summary>
    private static void Send(NetworkStream stream, string body)
    {
        var frame = Frame(body);
        for (var sends = 0; sends < 3; sends++)
        {
            stream.Write(frame);
            var answer = stream.ReadByte();
            if (answer != Nak) return;
        }
    }

    public static byte[] Frame(string body)
    {
        var data = Latin1.GetBytes(body + (char)Etx);
        var frame = new byte[data.Length + 2];
        frame[0] = Stx;
        data.CopyTo(frame, 1);
        frame[^1] = data.Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));
        return frame;
    }

    private static bool LrcOk(byte[] frame) =>
        frame[1..^1].Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b)) == frame[^1];

    /// <summary>Reads STX ... ETX LRC, skipping stray bytes (ACK, CAN) before STX; null at end of stream.</summary>
    private static byte[]? ReadFrame(NetworkStream stream)
    {
        var bytes = new List<byte>();
        while (true)
        {
            var value = stream.ReadByte();
            if (value < 0) return null;
            if (bytes.Count == 0 && value != Stx) continue;
            bytes.Add((byte)value);
            if (bytes.Count >= 3 && bytes[^2] == Etx) return bytes.ToArray();
        }
    }

    private static string Field(string[] fields, int index) => index < fields.Length ? fields[index] : "";

    private static string Part(string field, int index)
    {
        var parts = field.Split(Us);
        return index < parts.Length ? parts[index] : "";
    }

    private static string Reply(string command, string code, string message, params string[] fields) =>
        string.Join(Fs, new[] { command[..^1] + (char)(command[^1] + 1), "1.65", code, message }.Concat(fields));

    private string Answer(string[] f)
    {
        var command = f[0];
        lock (journal)
        {
            return command switch
            {
                "A00" => Reply(command, "000000", "OK", serial, "STAND-IN", "1.0", "", "", "", "APPNAME=STAND-IN"),
                "A44" => Reply(command, "000000", "OK"),
                "A64" => Reply(command, "000000", "OK", "0"),
                "T00" => Pay(f, EdcCredit),
                "T02" => Pay(f, EdcDebit),
                "T04" => Pay(f, EdcEbt),
                "R02" => Report(f),
                _ => Reply(command, "100003", "UNSUPPORTED COMMAND")
            };
        }
    }

    /// <summary>
    /// T fields: type, amounts (amount US tip US cashback), EBT type, trace (ECR ref US invoice US
    /// original ref US original ECR ref), clerk, auth code, behavior, eWIC (discount US items).
    /// </summary>
    private string Pay(string[] f, string edc)
    {
        var command = f[0];
        var type = Field(f, 2);
        var amounts = Field(f, 3);
        var ebtType = Field(f, 4);
        var trace = Field(f, 5);
        var ecrReference = Part(trace, 0);
        var originalReference = Part(trace, 2);
        if (!Cents(Part(amounts, 0), out var amount) || !Cents(Part(amounts, 1), out var tip) || !Cents(Part(amounts, 2), out var cashBack))
            return Reply(command, "100001", "AMOUNT INVALID");

        if (type == Balance)
        {
            if (edc != EdcEbt) return Reply(command, "100003", "UNSUPPORTED TRANS TYPE");
            var balances = ebtType == EbtWic ? "" : Join(Us, "0", "0", "0", "0", "0", foodBalance.ToString(), cashBalance.ToString());
            var ewic = ebtType == EbtWic ? EwicBalance() : "";
            return Reply(command, "000000", "OK", Join(Us, "00", "APPROVED", "", "1"), type, balances,
                Account(edc, ebtType), Join(Us, Next(), ecrReference, Now(), serial), ewic);
        }

        Record? original = null;
        if (type is Void or PostAuth)
        {
            original = journal.LastOrDefault(r => r.Reference == originalReference && !r.Voided && r.Edc == edc);
            if (original is null)
                return Reply(command, "100023", "ORIGINAL TRANS NOT FOUND", Join(Us, "", "ORIGINAL " + originalReference + " NOT FOUND"));
        }
        if (type is not (Sale or Return or Auth or PostAuth or Void))
            return Reply(command, "100003", "UNSUPPORTED TRANS TYPE");
        if (type != Void && amount + tip + cashBack <= 0)
            return Reply(command, "000100", "DECLINED", Join(Us, "51", "AMOUNT ZERO"));

        var approved = type == Void ? original!.Approved : amount + tip + cashBack;
        if (edc == EdcEbt && type == Sale)
        {
            ref var bucket = ref ebtType == EbtCash ? ref cashBalance : ref foodBalance;
            if (ebtType != EbtWic && approved > bucket)
                return Reply(command, "000100", "DECLINED", Join(Us, "51", "INSUFFICIENT FUNDS"));
            if (ebtType != EbtWic) bucket -= approved;
        }
        if (edc == EdcEbt && ebtType == EbtWic && type is Sale or PostAuth && !RedeemEwic(Part(Field(f, 9), 1)))
            return Reply(command, "000100", "DECLINED", Join(Us, "51", "INSUFFICIENT BENEFITS"));
        if (type == Void) original!.Voided = true;

        var record = new Record(edc, type, Next(), ecrReference, approved, type == Void ? 0 : tip, type == Void ? 0 : cashBack, ebtType,
            type == Void ? "VOID OF " + originalReference : "APPROVED", EwicDetail(Field(f, 9)));
        journal.Add(record);
        var reply = Fields(record);
        // A WIC AUTH answers the card's benefits, as the WIC balance inquiry does.
        if (edc == EdcEbt && ebtType == EbtWic && type == Auth) reply[^1] = EwicBalance();
        return Reply(command, "000000", "APPROVED", reply);
    }

    /// <summary>Host, type, amounts, account, trace, eWIC: the fields a payment reply and a report record share.</summary>
    private string[] Fields(Record r)
    {
        var balances = r.Edc == EdcEbt && r.EbtType != EbtWic ? new[] { foodBalance.ToString(), cashBalance.ToString() } : new[] { "", "" };
        return
        [
            Join(Us, "00", r.HostMessage, (long.Parse(r.Reference) * 7919 % 1000000).ToString("D6"), "1"),
            r.Type,
            Join(Us, r.Approved.ToString(), r.Tip.ToString(), r.CashBack.ToString(), r.Tip.ToString(), r.CashBack.ToString(), balances[0], balances[1]),
            Account(r.Edc, r.EbtType),
            Join(Us, r.Reference, r.EcrReference, r.Time, serial),
            r.Ewic.Length == 0 ? "" : Join(Us, "", "", r.Ewic)
        ];
    }

    /// <summary>
    /// R fields: EDC type, result type, record number, ECR ref, original (terminal) ref, last transaction.
    /// </summary>
    private string Report(string[] f)
    {
        var edc = Field(f, 2);
        var record = Field(f, 4);
        var ecrReference = Field(f, 5);
        var reference = Field(f, 6);
        var last = Field(f, 7) == "1";
        var matches = journal.Where(r => (edc is "" or EdcAll || r.Edc == edc) &&
            (ecrReference.Length == 0 || r.EcrReference == ecrReference) &&
            (reference.Length == 0 || r.Reference == reference)).ToList();
        if (last && matches.Count > 0) matches = [matches[^1]];
        var index = 0;
        if (record.Length > 0 && (!int.TryParse(record, out index) || index < 0 || index >= matches.Count))
            return Reply(f[0], "100001", "NOT FOUND");
        if (matches.Count == 0)
            return Reply(f[0], "100001", "NOT FOUND");
        var found = matches[index];
        var rest = Fields(found);
        return Reply(f[0], "000000", "OK", new[] { matches.Count.ToString(), index.ToString(), found.Edc, rest[1], rest[0] }.Concat(rest[2..]).ToArray());
    }

    /// <summary>The card's eWIC field: earliest benefit expiry US benefits (category,subcategory,hundredths|...).</summary>
    private string EwicBalance() => Join(Us, DateTime.Today.AddDays(30).ToString("yyyyMMdd"),
        string.Join("|", ewicBenefits.Select(b => b.Code + "," + b.Left)));

    /// <summary>
    /// Lowers the card's benefits by each redeemed item's quantity (hundredths). The stand-in has no
    /// APL, so an item draws on the first benefit that still covers it; nothing is lowered unless all are covered.
    /// </summary>
    private bool RedeemEwic(string items)
    {
        var left = ewicBenefits.ToList();
        foreach (var item in items.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = item.Split(',');
            if (p.Length < 4 || !Cents(p[3], out var quantity)) return false;
            var index = left.FindIndex(b => b.Left >= quantity);
            if (index < 0) return false;
            left[index] = (left[index].Code, left[index].Left - quantity);
        }
        ewicBenefits.Clear();
        ewicBenefits.AddRange(left);
        return true;
    }

    /// <summary>Every eWIC item asked for is approved at its price and quantity.</summary>
    private static string EwicDetail(string ewic)
    {
        var items = Part(ewic, 1);
        if (items.Length == 0) return "";
        return string.Join("|", items.Split('|').Select(item =>
        {
            var p = item.Split(',');
            var indicator = p.Length > 0 && p[0] == "1" ? "1" : "0";
            string At(int i) => i < p.Length ? p[i] : "";
            return string.Join(",", indicator, At(1), At(2), At(3), At(2), At(3), "0");
        }));
    }

    private static string Account(string edc, string ebtType) =>
        edc == EdcEbt ? Join(Us, "************6789", "507680", "4", "1", ebtType) : Join(Us, "************1111", "411111", "0", "4", "");

    private static bool Cents(string text, out long cents)
    {
        cents = 0;
        return text.Length == 0 || long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out cents);
    }

    private static string Join(char separator, params string[] parts) => string.Join(separator, parts).TrimEnd(separator);

    private int sequence;
    private string Next() => (++sequence).ToString("D6");
    private static string Now() => DateTime.Now.ToString("yyyyMMddHHmmss");

    private sealed record Record(string Edc, string Type, string Reference, string EcrReference, long Approved, long Tip, long CashBack,
        string EbtType, string HostMessage, string Ewic)
    {
        public bool Voided { get; set; }
        public string Time { get; } = Now();
    }
}
