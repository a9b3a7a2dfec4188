namespace OblaRo.App;

internal sealed record KioskNetworkStatus(string Connection, string Access, int? SignalBars, long? LinkMbps)
{
    internal static KioskNetworkStatus Unknown => new("unknown", "unknown", null, null);

    internal static KioskNetworkStatus Read()
    {
        try
        {
            // Prefers the internet profile and falls back to any profile with some connectivity,
            // so a local-only link still reports its type.
#if WINDOWS
            var profile = global::Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile()
                ?? global::Windows.Networking.Connectivity.NetworkInformation.GetConnectionProfiles()
                    .FirstOrDefault(p => p.GetNetworkConnectivityLevel() != 0);
            if (profile is null) return new("none", "offline", null, null);
            var level = profile.GetNetworkConnectivityLevel();
            string access = level switch
            {
                global::Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess => "internet",
                global::Windows.Networking.Connectivity.NetworkConnectivityLevel.LocalAccess => "local",
                global::Windows.Networking.Connectivity.NetworkConnectivityLevel.ConstrainedInternetAccess => "limited",
                _ => "offline"
            };
#endif
            // Any profile that is neither WLAN nor WWAN is reported as ethernet.
#if WINDOWS
            string connection = profile.IsWlanConnectionProfile ? "wifi"
                : profile.IsWwanConnectionProfile ? "cellular" : "ethernet";
#endif
            int? bars = null;
            // Signal bars only apply to wireless links; a failure here leaves bars unknown without
            // losing the rest of the status.
#if WINDOWS
            try { if (connection is "wifi" or "cellular") bars = profile.GetSignalBars() is { } value ? value : null; }
            catch { }
#endif
            long? mbps = null;
            try
            {
#if WINDOWS
                var adapterId = profile.NetworkAdapter?.NetworkAdapterId;
#endif
                // Matches the WinRT adapter to a .NET interface by GUID to read its link speed.
#if WINDOWS
                var adapter = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => Guid.TryParse(n.Id, out var id) && id == adapterId
                        && n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
#endif
                // Speed is in bits per second; links under 1 Mbps still report 1 so a live link
                // never shows zero.
#if WINDOWS
                if (adapter != null && adapter.Speed > 0) mbps = Math.Max(1, adapter.Speed / 1_000_000);
#endif
            }
            catch { }
            // Bars outside 0 to 5 are treated as unknown.
#if WINDOWS
            return new(connection, access, bars is >= 0 and <= 5 ? bars : null, mbps);
#else
            return Unknown;
#endif
        }
        catch { return Unknown; }
    }
}
