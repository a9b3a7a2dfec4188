namespace OblaRo.Provision;

/// <summary>
/// The marker file that the server's LOGSQL_BI trigger rewrites with the newest queue number and
/// that the sequence socket serves to registers.
/// </summary>
public static class ServerSequenceFile
{
    /// <summary>
    /// Creates the marker with sequence 0 for a completely new server. An existing marker or an
    /// installation over existing databases leaves it untouched and reports it as not initialized;
    /// the returned cleanup removes only a marker created here.
    /// </summary>
    public static Action Create(ProvisionPaths paths, string markerPath, out bool initialized)
    {
        initialized = false;
        if (paths.ExistingDatabaseNames.Count != 0) return () => { };
        var marker = ServerSequenceWriter.ValidateMarkerPath(markerPath);
        if (File.Exists(marker)) return () => { };
        using (var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            stream.Write("<RECNUM>0</RECNUM>"u8);
        initialized = true;
        return () => { if (File.Exists(marker)) File.Delete(marker); };
    }
}
