/*
 * Builds an editable panel for one Firebird target's server, port and database, and turns the
 * edited text back into a target. Edits to any field call the changed callback. Read parses the
 * port, trims the server and database, validates the new address and returns a copy of the
 * original target with only its address replaced.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class ConnectionEditor : ContentView
{
    readonly Entry host, port, database;
    readonly FirebirdTarget original;

    public ConnectionEditor(FirebirdTarget target, Action changed)
    {
        original = target;
        host = PosTheme.Input("Server", target.Address.Host);
        port = PosTheme.Input("Port", target.Address.Port.ToString()); port.Keyboard = Keyboard.Numeric;
        database = PosTheme.Input("Database path on server or alias", target.Address.Database);
        var layout = new VerticalStackLayout { Spacing = 7 };
        layout.Add(PosTheme.Text(target.Name + (target.Required ? "  ·  required connection" : "  ·  optional remote access"),
            12, "#A8C0DB", true));
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Star });
        row.ColumnDefinitions.Add(new() { Width = 90 });
        row.Add(Labeled("Server", host));
        row.Add(Labeled("Port", port), 1, 0);
        layout.Add(row);
        layout.Add(Labeled("Database", database));
        Content = PosTheme.Panel(layout, 14, "#0C1C2E");
        // Any text change in any of the three fields fires changed, so the caller can react before
        // Read is ever called.
        foreach (var entry in new[] { host, port, database }) entry.TextChanged += (_, _) => changed();
    }

    public FirebirdTarget Read()
    {
        // A port that isn't an integer, such as "30x0", throws here with the target's name, so the
        // message shows which connection failed.
        if (!int.TryParse(port.Text, out var parsed)) throw new FormatException(original.Name + ": invalid port.");
        var address = new FirebirdAddress(host.Text?.Trim() ?? "", parsed,
            database.Text?.Trim() ?? "");
        address.Validate();
        return original with { Address = address };
    }

    public static View Labeled(string title, View input)
    {
        var v = new VerticalStackLayout { Spacing = 3 };
        v.Children.Add(PosTheme.Text(title, 11, "#92ACC7"));
        v.Children.Add(PosTheme.Panel(input, 4, "#091726"));
        return v;
    }
}
