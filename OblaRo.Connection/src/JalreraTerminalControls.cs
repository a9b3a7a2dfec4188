using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// What the payment prompt reads while a terminal request runs: the status line and the
/// cancel-before-card action. JalreraTerminalClient and CodePayTerminalClient implement it.
/// </summary>
public interface IJalreraPaymentControl
{
    JalreraProgress Progress { get; }
    bool RequestCancelBeforeCard();
}

/// <summary>
/// The terminal history reader behind the history dialog: pages of the full history (a null cursor
/// starts from the newest record) and single-record look-ups.
/// </summary>
public interface IJalreraHistoryClient : IDisposable
{
    Task<JalreraHistoryPage> ReadHistoryPageAsync(JalreraHistoryCursor? cursor, CancellationToken cancellation);

    Task<JalreraHistoryItem?> ReadHistoryAsync(string record = "", string ecrReference = "",
        string terminalReference = "", bool last = false);
}

/// <summary>
/// The station's payment terminal for one request: the saved settings decide the adapter, CodePay
/// when they carry a CodePay route, JALRERA POSLink otherwise.
/// </summary>
public sealed class StationPaymentTerminal : IDisposable, IJalreraPaymentControl
{
    private readonly JalreraTerminalClient? jalrera;
    private readonly CodePayTerminalClient? codePay;

    public StationPaymentTerminal(JalreraTerminalSettings settings, Action<string, Exception>? reportFailure = null)
    {
        if (settings.CodePay is not null) codePay = new CodePayTerminalClient(settings.CodePay);
        else jalrera = new JalreraTerminalClient(settings, reportFailure);
    }

    public JalreraProgress Progress => jalrera?.Progress ?? codePay!.Progress;

    public bool RequestCancelBeforeCard() => jalrera?.RequestCancelBeforeCard() ?? codePay!.RequestCancelBeforeCard();

    public Task<JalreraPaymentResponse> PayAsync(JalreraPaymentOperation operation, CancellationToken beforeSending)
        => jalrera?.PayAsync(operation, beforeSending) ?? codePay!.PayAsync(operation, beforeSending);

    public Task<JalreraPaymentResponse> RecoverAsync(JalreraPaymentOperation operation)
        => jalrera?.RecoverAsync(operation) ?? codePay!.RecoverAsync(operation);

    public Task<JalreraPaymentResponse> VoidAsync(JalreraPaymentVoidOperation operation, CancellationToken beforeSending)
        => jalrera?.VoidAsync(operation, beforeSending) ?? codePay!.VoidAsync(operation, beforeSending);

    public Task<JalreraPaymentResponse> RecoverVoidAsync(JalreraPaymentVoidOperation operation)
        => jalrera?.RecoverVoidAsync(operation) ?? codePay!.RecoverVoidAsync(operation);

    public void Dispose()
    {
        jalrera?.Dispose();
        codePay?.Dispose();
    }
}

/// <summary>
/// Finds the station's JALRERA terminal: the saved address when the terminal there answers with the
/// saved serial number (or with any serial when none is saved; the answer is returned), otherwise
/// the address on the station's local networks where a terminal with that serial answers on the
/// saved port; failing that, the terminal at the saved address with its own serial. CodePay and
/// serial-port settings are returned as saved.
/// </summary>
public static class JalreraTerminalLocator
{
    public static async Task<JalreraTerminalSettings> ResolveAsync(JalreraTerminalSettings settings,
        IProgress<string>? progress, CancellationToken cancellation)
    {
        settings.Validate();
        if (settings.CodePay is not null || settings.Communication == "UART")
            return settings;
        progress?.Report("Checking the PINPAD at " + settings.Address + "…");
        var answered = await IdentifyAsync(settings, settings.Address, cancellation);
        if (string.IsNullOrWhiteSpace(settings.SerialNumber))
            return answered is null ? settings : settings with { SerialNumber = answered };
        if (answered == settings.SerialNumber)
            return settings;
        progress?.Report("Searching the network for PINPAD serial " + settings.SerialNumber + "…");
        using var limit = new SemaphoreSlim(32);
        var open = await Task.WhenAll(Candidates(settings.Address).Select(async address =>
        {
            await limit.WaitAsync(cancellation);
            try { return await AcceptsAsync(address, settings.Port, cancellation) ? address : null; }
            finally { limit.Release(); }
        }));
        foreach (var address in open.OfType<string>())
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report("Checking the PINPAD at " + address + "…");
            if (await IdentifyAsync(settings, address, cancellation) == settings.SerialNumber)
                return settings with { Address = address };
        }
        if (answered is not null)
            return settings with { SerialNumber = answered };
        throw new IOException("No PINPAD with serial " + settings.SerialNumber + " answered on port " + settings.Port + " of this station's networks.");
    }

    private static async Task<string?> IdentifyAsync(JalreraTerminalSettings settings, string address, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        try
        {
            return await Task.Run(() =>
            {
                using var client = new JalreraTerminalClient(settings with { Address = address, TimeoutMilliseconds = 1500 });
                return client.Identify(address)?.SerialNumber;
            }, cancellation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return null; }
    }

    private static async Task<bool> AcceptsAsync(string address, int port, CancellationToken cancellation)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(TimeSpan.FromMilliseconds(400));
        using var client = new System.Net.Sockets.TcpClient();
        try { await client.ConnectAsync(address, port, attempt.Token); return true; }
        catch (Exception) when (!cancellation.IsCancellationRequested) { return false; }
    }

    /// <summary>The other hosts of each up IPv4 network of this station, each searched as at most a /24.</summary>
    private static IEnumerable<string> Candidates(string saved)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { saved };
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var own = unicast.Address.GetAddressBytes();
                int prefix = Math.Max(unicast.PrefixLength, 24);
                uint mask = prefix >= 32 ? uint.MaxValue : ~(uint.MaxValue >> prefix);
                uint value = (uint)(own[0] << 24 | own[1] << 16 | own[2] << 8 | own[3]);
                uint network = value & mask, broadcast = network | ~mask;
                for (uint host = network + 1; host < broadcast; host++)
                {
                    if (host == value) continue;
                    var text = new System.Net.IPAddress(new[] { (byte)(host >> 24), (byte)(host >> 16), (byte)(host >> 8), (byte)host }).ToString();
                    if (seen.Add(text)) yield return text;
                }
            }
        }
    }
}
