/*
 * Looks up, over multicast DNS on the local network, the ECR Hub endpoint that advertises a TCP
 * CodePay terminal's serial number, and writes that address and port into the settings. Over four
 * rounds, ResolveAsync sends a PTR query for the service, an SRV query for the serial's instance
 * and A queries for every SRV target found so far. The AnswerReceived handler runs alongside the
 * query loop and fills two maps that share one lock: servers maps a target host to its port, and
 * addresses maps a host to its IPv4 strings. After the service stops, the maps are joined. Exactly
 * one endpoint replaces Address and Port, and several endpoints throw. With none, the code keeps a
 * configured IPv4 address or throws.
 */
using OblaRo.Core;
using Makaretu.Dns;

namespace OblaRo.CodePayHost;

/// <summary>Discovers the ECR Hub endpoint that owns a CodePay SN on the local segment.</summary>
internal static class CodePayLanDiscovery
{
    private const string Service = "_ecr-hub-server._tcp.local";

    public static async Task<CodePayTerminalSettings> ResolveAsync(CodePayTerminalSettings settings)
    {
        // Blank, Usb, and future communication modes are deliberately left alone.
        if (settings.Communication != "TCP" || settings.SerialNumber.Length == 0) return settings;
        var serial = settings.SerialNumber;
        // The serial becomes the leading DNS label of the instance name, so only ASCII letters,
        // digits, '-' and '_' are allowed; for example "AB12-3" gives
        // "AB12-3._ecr-hub-server._tcp.local".
        if (serial.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new InvalidOperationException("CodePay SN cannot be represented as a discovery instance.");
        var instance = serial + "." + Service;
        // This lock guards both dictionaries, because the answer handler can change them while the
        // query loop below reads servers.Keys.
        var sync = new object();
        // The keys are host names compared without case, so answers that differ only in letter
        // case update the same entry.
        var servers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var addresses = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Loopback and tunnel adapters are skipped so only interfaces on the local segment are
        // queried. The setting OBLARO_CODEPAY_MDNS_INTERFACE names the one interface to search
        // instead (for example "lo" on a test machine); answers from it are then kept even when
        // they name a loopback address.
        var onlyInterface = Environment.GetEnvironmentVariable("OBLARO_CODEPAY_MDNS_INTERFACE");
        using var mdns = new MulticastService(nics => string.IsNullOrEmpty(onlyInterface)
            ? nics.Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType is not (System.Net.NetworkInformation.NetworkInterfaceType.Loopback or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel))
            : System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(n => n.Name == onlyInterface))
        { UseIpv4 = true, UseIpv6 = false };
        mdns.AnswerReceived += (_, e) =>
        {
            lock (sync)
            {
                // Answers and additional records are handled together and capped at 256 per
                // message, so a host that sends SRV and A records in one reply is recorded in a
                // single pass.
                var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).Take(256).ToArray();
                foreach (var srv in records.OfType<SRVRecord>().Where(r => string.Equals(Name(r.Name), instance, StringComparison.OrdinalIgnoreCase)))
                {
                    var target = Name(srv.Target);
                    // Targets outside ".local" and port 0 are ignored. A zero TTL is treated as a
                    // goodbye and removes the target. A new target is added only while fewer than
                    // 8 are known, but a known target can always update its port.
                    if (!target.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || srv.Port == 0) continue;
                    if (srv.TTL <= TimeSpan.Zero) servers.Remove(target);
                    else if (servers.Count < 8 || servers.ContainsKey(target)) servers[target] = srv.Port;
                }
                // The A records run after the SRV loop, so they are kept only for hosts that an
                // SRV record has already named, in this message or an earlier one.
                foreach (var a in records.OfType<ARecord>())
                {
                    var target = Name(a.Name);
                    if (!servers.ContainsKey(target)) continue;
                    var address = a.Address;
                    if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || (System.Net.IPAddress.IsLoopback(address) && string.IsNullOrEmpty(onlyInterface)) ||
                        address.Equals(System.Net.IPAddress.Any) || address.GetAddressBytes()[0] >= 224) continue;
                    if (!addresses.TryGetValue(target, out var owners)) addresses[target] = owners = [];
                    // A zero TTL drops that address string, and each host keeps at most 8
                    // addresses.
                    if (a.TTL <= TimeSpan.Zero) owners.Remove(address.ToString());
                    else if (owners.Count < 8) owners.Add(address.ToString());
                }
            }
        };
        try
        {
            mdns.Start();
            // The rounds take about 3 seconds in all. A host learned in one round gets its A query
            // in the next round.
            for (var round = 0; round < 4; round++)
            {
                mdns.SendQuery(Service, type: DnsType.PTR);
                mdns.SendQuery(instance, type: DnsType.SRV);
                string[] targets;
                // The keys are copied under the lock so the handler can change servers while the A
                // queries go out.
                lock (sync) targets = [.. servers.Keys];
                foreach (var target in targets) mdns.SendQuery(target, type: DnsType.A);
                await Task.Delay(750);
            }
        }
        finally { mdns.Stop(); }

        lock (sync)
        {
            var endpoints = servers.SelectMany(s => addresses.TryGetValue(s.Key, out var ips)
                ? ips.Select(ip => (Address: ip, s.Value)) : []).Distinct().ToArray();
            if (endpoints.Length == 1) return settings with { Address = endpoints[0].Address, Port = endpoints[0].Value };
            if (endpoints.Length > 1) throw new InvalidOperationException("More than one CodePay address advertises this SN. Verify the terminal configuration.");
        }
        // Preserve operator-entered direct routing when the advertiser is on
        // another VLAN or its loopback/mDNS advertisement is not reachable.
        if (System.Net.IPAddress.TryParse(settings.Address, out var configured) && configured.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return settings;
        throw new IOException("The configured CodePay SN was not found. Check ECR Hub and the local network.");
    }
    /// <summary>
    /// DomainName text ends with the root dot, for example "x.local.", so this strips it to give
    /// "x.local" for the comparisons above.
    /// </summary>
    internal static string Name(DomainName value) => value.ToString().TrimEnd('.');
}
