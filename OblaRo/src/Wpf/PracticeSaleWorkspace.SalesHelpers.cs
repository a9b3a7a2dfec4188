/*
 * Defines helper types nested in the sale workspace: result and status records, a progress
 * adapter, and two small file caches under local application data that remember a JALRERA device's
 * IPv4 address. Each cache names its file by a SHA-256 hex digest of the target and station (plus
 * the serial for the address cache). Reads accept only small, well-formed files and otherwise
 * return null. Writes go through a uniquely named temporary file that is then moved over the final
 * name, so a half-written file never sits under that name. I/O, access and security exceptions are
 * swallowed on both paths, so a cache failure simply means nothing is remembered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Authentication;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;
using OblaRo.Remote;
using OblaRo.Storage;
using System.Windows;
using System.Windows.Controls;
using Path = System.IO.Path;

[assembly: SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Existing OblaRo contract namespace.", Scope = "namespaceanddescendants", Target = "OblaRo.Wpf")]

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>Readable outcome for turnos and corte, including momentary internet absence.</summary>
    internal sealed partial record RegisterCloseResult
    {
        /// <summary>
        /// Lets callers unpack a result as var (close, pending, text) = result; the three
        /// properties are copied out in that order.
        /// </summary>
        public void Deconstruct(out CommercialRegisterClose Close, out bool SyncPending, out string Text)
        {
            Close = this.Close;
            SyncPending = this.SyncPending;
            Text = this.Text;
        }
    }
    /// <summary>One readable WPF sync line and the pure worker metrics behind it.</summary>
    internal sealed record WpfSynchronizationStatus(
        string Target,
        bool Online,
        string Client,
        string Server,
        int Station,
        IReadOnlyList<string> Pending,
        bool Paired,
        string PairingState,
        OriginalSyncWorkerManager.WorkerHealth Worker);
    /// <summary>Reversible device settings changed from the native WPF device surface.</summary>
    internal sealed record WpfStationDeviceDraft(StationDeviceSnapshot Snapshot, StationDeviceEdit Edit);
    /// <summary>Validated settlement accepted by the shared CAJ-00130 ledger boundary.</summary>
    internal sealed record WpfAccountPaymentStart(AccountPaymentDraft Draft, string ClientId);
    /// <summary>Result of matching a line-only JALRERA callback after a GUI restart.</summary>
    internal sealed record WpfPendingJalreraResult(
        bool Handled,
        bool Applied,
        CompletedSale? Completion,
        string Message);
    /// <summary>
    /// Wraps a delegate as IProgress&lt;string&gt;. Unlike Progress&lt;T&gt;, Report calls the
    /// delegate directly on the reporting thread rather than posting to a captured synchronization
    /// context.
    /// </summary>
    private sealed class PaymentProgress : IProgress<string>
    {
        private readonly Action<string> report;
        public PaymentProgress(Action<string> report) { this.report = report; }
        public void Report(string value) => report(value);
    }
    /// <summary>Reusable, caller-verified memory of a non-default JALRERA TCP endpoint.</summary>
    private static class JalreraAddressCache
    {
        /// <summary>
        /// Example: target "A", station 3 and serial "S1" hash the UTF-8 text "A\n3\nS1". The
        /// newline separators keep station 12 with serial "3" apart from station 1 with serial
        /// "23". The digest becomes 64 uppercase hex characters in the file name.
        /// </summary>
        private static string PathFor(string target, int station, string serial)
        {
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(target + "\n" + station + "\n" + serial));
            string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "OblaRo", "Devices", "jalrera-" + Convert.ToHexString(key) + ".ip");
        }

        internal static string? Read(string target, int station, string? serial)
        {
            // With a blank or null serial there is no key to build a path from, so the method
            // returns null without touching the disk.
            if (string.IsNullOrWhiteSpace(serial)) return null;
            try
            {
                string path = PathFor(target, station, serial);
                // A file over 64 bytes is too large to hold just an address and whitespace, so it
                // is rejected before its contents are read.
                if (!File.Exists(path) || new FileInfo(path).Length > 64) return null;
                string text = File.ReadAllText(path).Trim();
                return IPAddress.TryParse(text, out IPAddress? address)
                    && address.AddressFamily == AddressFamily.InterNetwork
                        ? address.ToString()
                        : null;
            }
            catch(Exception exception) when(exception is IOException
                || exception is UnauthorizedAccessException
                || exception is System.Security.SecurityException)
            {
                return null;
            }
        }

        internal static void Write(string target, int station, string serial, string address)
        {
            // Nothing is written unless the serial is present and the address parses as IPv4,
            // which mirrors what Read accepts.
            if (string.IsNullOrWhiteSpace(serial)
                || !IPAddress.TryParse(address, out IPAddress? parsed)
                || parsed.AddressFamily != AddressFamily.InterNetwork)
                return;
            try
            {
                string path = PathFor(target, station, serial);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A fresh GUID in the temporary name keeps concurrent writers from sharing one
                // temporary file. The move with overwrite then replaces any earlier entry for the
                // same key in a single step.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, parsed.ToString());
                File.Move(temporary, path, overwrite: true);
            }
            catch(Exception exception) when(exception is IOException
                || exception is UnauthorizedAccessException
                || exception is System.Security.SecurityException) { }
        }
    }
    /// <summary>
    /// Holds a trimmed serial together with the normalized IPv4 text read from the identity file.
    /// </summary>
    private sealed record RememberedJalreraIdentity(string Serial, string Address);
    /// <summary>Reusable, ApprovedTerminalFingerprint-bound address for the rare A910 boundAddress=default case.</summary>
    private static class JalreraIdentityCache
    {
        private static string PathFor(string target, int station)
        {
            // Unlike JalreraAddressCache, the key omits the serial, so each target and station holds
            // one remembered identity, and writing a new serial replaces the old one.
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(target + "\n" + station));
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "OblaRo", "Devices", "jalrera-identity-" + Convert.ToHexString(key) + ".txt");
        }

        internal static RememberedJalreraIdentity? Read(string target, int station)
        {
            try
            {
                string path = PathFor(target, station);
                // A file over 384 bytes is rejected before it is read, since Write stores only a
                // serial of at most 256 characters and one address.
                if (!File.Exists(path) || new FileInfo(path).Length > 384) return null;
                string[] lines = File.ReadAllLines(path);
                // The file must have exactly the shape Write produces: the serial on the first
                // line and the IPv4 address on the second. Any other line count, or a blank or
                // over-long serial, returns null.
                if (lines.Length != 2 || string.IsNullOrWhiteSpace(lines[0]) || lines[0].Length > 256)
                    return null;
                return IPAddress.TryParse(lines[1].Trim(), out IPAddress? address)
                    && address.AddressFamily == AddressFamily.InterNetwork
                        ? new RememberedJalreraIdentity(lines[0].Trim(), address.ToString())
                        : null;
            }
            catch(Exception exception) when(exception is IOException
                || exception is UnauthorizedAccessException
                || exception is System.Security.SecurityException)
            {
                return null;
            }
        }

        internal static void Write(string target, int station, string serial, string address)
        {
            // The 256-character limit is checked before trimming, so a serial padded with spaces
            // beyond that length is refused even if its trimmed form would fit.
            if (string.IsNullOrWhiteSpace(serial) || serial.Length > 256
                || !IPAddress.TryParse(address, out IPAddress? parsed)
                || parsed.AddressFamily != AddressFamily.InterNetwork)
                return;
            try
            {
                string path = PathFor(target, station);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // WriteAllLines ends each line with a newline, so ReadAllLines gets back exactly
                // two lines and passes the line-count check in Read.
                File.WriteAllLines(temporary, [serial.Trim(), parsed.ToString()]);
                File.Move(temporary, path, overwrite: true);
            }
            catch(Exception exception) when(exception is IOException
                || exception is UnauthorizedAccessException
                || exception is System.Security.SecurityException) { }
        }
    }
    /// <summary>Identity installed with the accounting printer, never taken from operator input.</summary>
    internal sealed partial record SavedReceiptPrinter(
        ReceiptDevice Device, bool NoReceipt, bool LocalChangeUnconfirmed);
}
