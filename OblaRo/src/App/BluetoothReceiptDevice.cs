#if WINDOWS
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using OblaRo.Core;
#endif

namespace OblaRo.App;

internal sealed class PrinterNotSentException : IOException
{
    public PrinterNotSentException(string message, Exception? inner = null) : base(message, inner) { }
}

#if WINDOWS
internal static class BluetoothReceiptDevice
{
    // Candidate list; bounded; no permission or identity side effects.
    internal static async Task<IReadOnlyList<PairedBluetoothPrinter>> FindAsync(CancellationToken cancellation)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 12-second limit covers the whole scan, including every per-device lookup below, not
        // each device separately.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        var devices = await PairedBluetoothDevices.ReadAsync(deadline.Token, true).ConfigureAwait(false);
        // Keep every visible device matching the printer NAME, at most 32.
        // A nearby (not yet paired) printer is a candidate too: the saved-
        // target action is what pairs it — nothing is paired by browsing.
        var named = devices.Where(x => PairedBluetoothDevices.IsPrinterName(x.Name)).Take(32);
        // Keyed by the formatted target, so the same address seen twice yields one entry and the
        // later sighting replaces the earlier.
        var candidates = new Dictionary<string, PairedBluetoothPrinter>(StringComparer.Ordinal);
        foreach (var info in named)
        {
            // Checked between devices, since the loop does several awaits per paired printer.
            deadline.Token.ThrowIfCancellationRequested();
            // Unpaired devices are listed without opening them; only paired ones are queried for
            // services.
            if (!info.IsPaired)
            {
                var target = BluetoothPrinterTarget.Format(info.Address);
                candidates[target] = new PairedBluetoothPrinter(info.Name.Length == 0 ? "Nearby Bluetooth device" : info.Name, target, false);
                continue;
            }
            using var device = await BluetoothDevice.FromBluetoothAddressAsync(info.Address).AsTask(deadline.Token).ConfigureAwait(false);
            if (device is null || !device.DeviceInformation.Pairing.IsPaired || !PairedBluetoothDevices.IsPrinterName(device.Name)) continue;
            // Browsing reads the cache only, keeping the 12-second scan short; OpenAsync repeats
            // the lookup uncached before any connection.
            var services = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort, BluetoothCacheMode.Cached).AsTask(deadline.Token).ConfigureAwait(false);
            try
            {
                // Same single-service rule as OpenAsync, so a listed paired printer is one that a
                // later open can accept.
                if (services.Error != BluetoothError.Success || services.Services.Count != 1) continue;
                var target = BluetoothPrinterTarget.Format(device.BluetoothAddress);
                // Control characters are stripped and the name is cut to 80 characters before
                // display; a name left empty gets a fixed label.
                var name = new string(device.Name.Where(c => !char.IsControl(c)).Take(80).ToArray());
                candidates[target] = new PairedBluetoothPrinter(name.Length == 0 ? "Paired SPP device" : name, target, true);
            }
            finally { foreach (RfcommDeviceService service in services.Services) service.Dispose(); }
        }
        // Sorted by name ignoring case, then by target, so the order is stable between scans with
        // the same devices.
        return [.. candidates.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Target, StringComparer.Ordinal)];
    }

    // Operator Pair: pairs a NEARBY device (no paired switch to flip), or asks
    // a stuck pairing to be forgotten and retried. Pairing is an operating
    // system action, never a receipt byte on the wire.
    internal static Task<string> PrepareAsync(string target, IntPtr owner, CancellationToken cancellation, bool usePrinterPin = false)
    {
        return BluetoothPrinterPairing.PrepareAsync(
            target,
            async (address, token) =>
            {
                var devices = await PairedBluetoothDevices.ReadAsync(token, false).ConfigureAwait(false);
                return devices.Any(x => x.Address == address && x.IsPaired);
            },
            (address, token) => PairedBluetoothDevices.PairAsync(address, owner, token, usePrinterPin),
            CheckConnectionAsync,
            cancellation);
    }

    // Repair: forget the recorded device and run the Windows pairing cycle for the same address.
    internal static async Task<string> RepairAsync(string target, IntPtr owner, CancellationToken cancellation)
    {
        var address = BluetoothPrinterTarget.Address(target);
        await PairedBluetoothDevices.RepairAsync(address, owner, cancellation).ConfigureAwait(false);
        // The repaired device is opened before the address is returned, so a pairing that cannot
        // connect is reported as a failure.
        await CheckConnectionAsync(target, cancellation).ConfigureAwait(false);
        return BluetoothPrinterTarget.Format(address);
    }

    // Presence without a socket: the recorded device must still be paired on
    // this computer. Offline = not paired/visible; nothing is sent.
    internal static async Task<bool> IsAvailableAsync(string target, CancellationToken cancellation)
    {
        var address = BluetoothPrinterTarget.Address(target);
        var devices = await PairedBluetoothDevices.ReadAsync(cancellation, false).ConfigureAwait(false);
        // Not paired is reported as an exception carrying operator guidance, not as false.
        return !devices.Any(x => x.Address == address && x.IsPaired)
            ? throw new IOException("The configured Bluetooth printer is not paired on this computer. Use Pair / Use selected in OblaRo.")
            : true;
    }

    // Checks the configured Bluetooth printer without an ESC/POS print command.
    internal static async Task CheckConnectionAsync(string target, CancellationToken cancellation)
    {
        // Held for the whole open, so this check runs inside BluetoothPrinterAccess like other
        // printer operations.
        using var operation = BluetoothPrinterAccess.Enter(cancellation);
        // The socket is opened and then disposed right away; reaching it is the whole check, and
        // no bytes are written.
        using var socket = await OpenAsync(BluetoothPrinterTarget.Address(target), cancellation, true).ConfigureAwait(false);
    }

    internal static Task<uint> SendAsync(string target, byte[] bytes, CancellationToken cancellation, Action<string>? progress = null)
    {
        return BluetoothReceiptWrite.SendAsync(target, bytes, async (address, token) =>
        {
            IBluetoothPrinterConnection connection;
            // Any open failure is wrapped as PrinterNotSentException, which tells the caller no
            // receipt bytes left this computer.
            try { connection = await OpenAsync(address, token, true).ConfigureAwait(false); }
            catch (Exception ex) { throw new PrinterNotSentException("Bluetooth connection unavailable. No command was sent.", ex); }
            // A throwing progress callback is ignored, so a UI error cannot turn a live connection
            // into a failed send.
            try { progress?.Invoke("Bluetooth connected · Sending…"); } catch { }
            return connection;
        }, cancellation);
    }

    private static async Task<IBluetoothPrinterConnection> OpenAsync(ulong address, CancellationToken cancellation, bool connect)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 8-second budget covers the paired-list read, device lookup, service query and socket
        // connect together.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        BluetoothDevice? device = null;
        RfcommDeviceService? service = null;
        StreamSocket? socket = null;
        try
        {
            var devices = await PairedBluetoothDevices.ReadAsync(deadline.Token, false).ConfigureAwait(false);
            // This read is called with false, so only devices already known to this computer pass
            // here.
            if (!devices.Any(info => info.Address == address)) throw new IOException("The configured Bluetooth printer is not paired on this computer. Pair it in Windows first.");
            device = await BluetoothDevice.FromBluetoothAddressAsync(address).AsTask(deadline.Token).ConfigureAwait(false);
            // The paired address must still be the recorded identity; a moved
            // or replaced device is a different printer, never a silent send.
            if (device is not null && (!device.DeviceInformation.Pairing.IsPaired || device.BluetoothAddress != address)) throw new IOException("The Bluetooth device no longer matches the saved paired identity.");
            if (device is null) throw new IOException("The configured Bluetooth printer is not paired on this computer. Pair it in Windows first.");
            // The uncached lookup asks the device itself, so a service list cached since the last
            // pairing cannot pass for a reachable printer.
            var services = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort, BluetoothCacheMode.Uncached).AsTask(deadline.Token).ConfigureAwait(false);
            // Exactly one serial-port service is required; zero or several leave no single channel
            // to connect, and every returned service is released before throwing.
            if (services.Error != BluetoothError.Success || services.Services.Count != 1)
            {
                foreach (RfcommDeviceService item in services.Services) item.Dispose();
                throw new IOException("The paired device does not expose one accessible Classic Bluetooth Serial Port service.");
            }
            service = services.Services[0];
            if (connect)
            {
                socket = new StreamSocket();
                // Authenticated encryption is requested, so the connection relies on the pairing
                // rather than an open link.
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionWithAuthentication).AsTask(deadline.Token).ConfigureAwait(false);
            }
            var connection = new Connection(device, service, socket);
            // Clear the locals once the Connection owns them, so the finally block below does not
            // dispose what the caller now holds.
            device = null; service = null; socket = null;
            return connection;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new IOException("The Bluetooth printer did not respond in time. No receipt data was sent.");
        }
        finally
        {
            socket?.Dispose();
            service?.Dispose();
            device?.Dispose();
        }
    }

    private sealed class Connection : IBluetoothPrinterConnection
    {
        private BluetoothDevice? device;
        private RfcommDeviceService? service;
        private StreamSocket? socket;

        public Connection(BluetoothDevice device, RfcommDeviceService service, StreamSocket? socket)
        {
            this.device = device;
            this.service = service;
            this.socket = socket;
        }

        public async Task<uint> WriteAsync(byte[] bytes, CancellationToken cancellation)
        {
            if (socket is null) throw new InvalidOperationException("The Bluetooth print stream is not open.");
            cancellation.ThrowIfCancellationRequested();
            using CancellationTokenRegistration abortOnCancellation = cancellation.Register(() => socket!.Dispose());
            using DataWriter writer = new(socket.OutputStream);
            try
            {
                writer.WriteBytes(bytes);
                uint count = await writer.StoreAsync().AsTask(cancellation).ConfigureAwait(false);
                // A short store count or a false flush both count as failure, so the caller never
                // sees a partial write reported as sent.
                if (count != bytes.Length || !await writer.FlushAsync().AsTask(cancellation).ConfigureAwait(false)) throw new IOException("The Bluetooth output stream did not confirm its flush.");
                return count;
            }
            finally
            {
                // Disposing the writer also disposes StreamSocket.OutputStream.
                // Detach first so the still-owned connection does not later
                // dispose the same WinRT stream a second time.
                try { writer.DetachStream(); } catch (ObjectDisposedException) { }
            }
        }

        // Close the session: socket, service, then device.
        public void Dispose()
        {
            socket?.Dispose();
            // Only a constructed Connection reaches here, and its constructor is always given a
            // device and a service; the socket may be null for an open made without connecting.
            service!.Dispose();
            device!.Dispose();
        }
    }
}
#endif
