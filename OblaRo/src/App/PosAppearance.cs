/*
 * Defines the point-of-sale colour themes: each theme is a record of fifteen hex colour strings
 * plus a default key palette, built on request by ById from a fixed switch keyed on the theme id.
 * Available holds the id and name pairs that decide which ids count as known and the order of All,
 * which rebuilds each theme through ById on every access. ColorsFor maps a button tone to a
 * palette by first finding the theme's family from its id, then handing off to that family's tone
 * table; several of those tables return null for tones they do not list.
 */
namespace OblaRo.App;

/// <summary>
/// The argument order is Id, Name, then the fifteen colours in the order listed, then Keys; the
/// ById entries pass their colours positionally in this order, so inserting a parameter shifts
/// every entry.
/// </summary>
internal sealed record PosAppearance(
    string Id,
    string Name,
    string Background,
    string PanelTop,
    string PanelBottom,
    string Border,
    string RowEven,
    string RowOdd,
    string Text,
    string Muted,
    string ColumnTop,
    string ColumnBottom,
    string ColumnText,
    string HeaderTop,
    string HeaderBottom,
    string Selection,
    string SelectionText,
    PosButtonColors Keys)
{
    /// <summary>
    /// These flags are derived only from Id, so renaming an id means changing these checks as well
    /// as ById and Available. "windowsnativeblue" is both a native theme and the dark one.
    /// </summary>
    public bool NativeControls => Id is "windowsnative" or "windowsnativeblue";

    public bool NativeDark => Id == "windowsnativeblue";

    /// <summary>
    /// "superlitecontrast" sets both ContrastLite and SuperLite, which is why ColorsFor tests
    /// ContrastLite first.
    /// </summary>
    public bool ContrastLite => Id == "superlitecontrast";

    public bool SuperLite => Id is "superlite" or "superlitecontrast";

    /// <summary>
    /// True when the palette is one of the five monochrome palettes declared near the end of the
    /// class.
    /// </summary>
    internal static bool IsLitePalette(PosButtonColors colors)
        => colors == LiteKeys
            || colors == LiteBlackKeys || colors == LiteGrayKeys
            || colors == ContrastBlackKeys || colors == ContrastWhiteKeys;

    public bool LoginColors => Id == "loginblue";

    public bool Kiosk => Id == "kiosk";

    public bool Restaurant => Id == "restaurant";

    /// <summary>
    /// Each read calls ById again and returns a newly built instance.
    /// </summary>
    internal static PosAppearance RestaurantTheme => ById("restaurant");

    internal static PosButtonColors RestaurantColors(string tone)
    {
        // Blue and green share one colour, and every other tone, including "slate", falls to the
        // dark default, which is also what the restaurant theme's Keys gets.
        var (fill, text, border) = tone switch
        {
            "blue" or "green" => ("#8EAFF6", "#10171B", "#8EAFF6"),
            "red" => ("#A73543", "#FFFFFF", "#C95060"),
            _ => ("#29323B", "#F1F5FC", "#414F5D"),
        };
        // The fill goes into the first three slots, so the key is one flat colour, and only the
        // fourth slot takes the separate border.
        return new PosButtonColors(fill, fill, fill, border, text);
    }

    public PosButtonColors ColorsFor(string tone)
    {
        // Each family check returns, so the first match wins; each id matches one family, except
        // "superlitecontrast", which matches both ContrastLite and SuperLite.
        if (Restaurant)
        {
            return RestaurantColors(tone);
        }

        if (Kiosk)
        {
            return KioskColors(tone);
        }

        // Must come before the SuperLite check, or the contrast theme would get the white LiteKeys
        // instead of black keys.
        if (ContrastLite)
        {
            // The two lite themes ignore the tone, so every key in them looks the same.
            return ContrastBlackKeys;
        }

        if (SuperLite)
        {
            return LiteKeys;
        }

        if (LoginColors)
        {
            return LoginButtonColors(tone);
        }

        if (Id == "midnight")
        {
            return MidnightButtonColors(tone);
        }

        // All other themes only colour "slate" keys: for example charcoal with "slate" returns
        // CoalKeys, but with "red" returns null.
        return tone == "slate" ? Keys : null;
    }

    internal static PosButtonColors KioskColors(string tone)
    {
        var (fill, text) = tone switch
        {
            "blue" or "green" => ("#007DA6", "#FFFFFF"),
            "red" => ("#FFF0EA", "#962914"),
            "gold" or "yellow" or "orange" => ("#FFF0D7", "#885E05"),
            // slate, confirm, none, black, silver
            _ => ("#F1F3F5", "#202A35"),
        };
        // Unlike RestaurantColors, the fill also goes into the fourth slot, so the border matches
        // the key.
        return new PosButtonColors(fill, fill, fill, fill, text);
    }

    /// <summary>
    /// Has no "black" arm, unlike MidnightButtonColors, so a black tone returns null here, as does
    /// any tone not listed.
    /// </summary>
    public static PosButtonColors LoginButtonColors(string tone) => tone switch
    {
        "slate" => LoginKeys,
        "green" => new PosButtonColors("#27B882", "#107C41", "#086947", "#43BD94", "#FFFFFF"),
        "red" => new PosButtonColors("#E05C6A", "#C0384D", "#8D233A", "#E77D87", "#FFFFFF"),
        "purple" => new PosButtonColors("#A580DB", "#8059B8", "#553588", "#AF94D9", "#FFFFFF"),
        "blue" => new PosButtonColors("#419CDD", "#257BB9", "#155084", "#6BB1DE", "#FFFFFF"),
        "gold" => new PosButtonColors("#D7AF50", "#8A5700", "#745217", "#DABB78", "#FFFFFF"),
        "yellow" => new PosButtonColors("#E9D977", "#D3B744", "#B69324", "#EFDF93", "#201A08"),
        "orange" => new PosButtonColors("#DFAB67", "#9F581D", "#7D491B", "#E5BA82", "#FFFFFF"),
        "silver" => new PosButtonColors("#93A9BF", "#586F87", "#435972", "#A2B6CA", "#FFFFFF"),
        _ => null,
    };

    /// <summary>
    /// The "slate" arm reuses the shared NavyKeys, the same palette the midnight and
    /// windowsnativeblue themes carry as Keys.
    /// </summary>
    internal static PosButtonColors MidnightButtonColors(string tone) => tone switch
    {
        "slate" => NavyKeys,
        "green" => new PosButtonColors("#246F59", "#246F59", "#246F59", "#5B947F", "#FFFFFF"),
        "red" => new PosButtonColors("#AD4357", "#AD4357", "#AD4357", "#CD7B86", "#FFFFFF"),
        "purple" => new PosButtonColors("#735A99", "#735A99", "#735A99", "#A18ABC", "#FFFFFF"),
        "blue" => new PosButtonColors("#007DA6", "#007DA6", "#007DA6", "#65ACC4", "#FFFFFF"),
        "gold" => new PosButtonColors("#886322", "#886322", "#886322", "#B29966", "#FFFFFF"),
        "yellow" => new PosButtonColors("#D8BB65", "#D8BB65", "#D8BB65", "#E1CD8E", "#241D0D"),
        "orange" => new PosButtonColors("#9C571F", "#9C571F", "#9C571F", "#C38A59", "#FFFFFF"),
        "silver" => new PosButtonColors("#52687C", "#52687C", "#52687C", "#869BAB", "#FFFFFF"),
        "black" => new PosButtonColors("#121B26", "#121B26", "#121B26", "#47617A", "#FFFFFF"),
        _ => null,
    };

    /// <summary>
    /// This is an exact, case-sensitive match against Available. ById relies on it, so an id
    /// missing from Available falls back to midnight even if the switch has an arm for it.
    /// </summary>
    public static bool IsKnown(string id)
        => Available.Any(x => x.Id == id);

    /// <summary>
    /// Tests the raw string and does not check it against Available first.
    /// </summary>
    public static bool IsSuperLiteId(string id) => id is "superlite" or "superlitecontrast";

    public static bool IsKioskId(string id) => id == "kiosk";

    public static bool IsRestaurantId(string id) => id == "restaurant";

    /// <summary>
    /// For an id not in Available, FirstOrDefault yields the default tuple, whose Name is null, so
    /// "Midnight blue" is returned. For example, NameFor("Ice") gives "Midnight blue" because the
    /// match is case-sensitive.
    /// </summary>
    public static string NameFor(string id)
        => Available.FirstOrDefault(x => x.Id == id).Name ?? "Midnight blue";

    /// <summary>
    /// Unknown ids are replaced by "midnight" before the switch, so the discard arm builds midnight
    /// both for that id and for anything unrecognised; for example, ById("") returns the midnight
    /// theme. Each call builds a new instance.
    /// </summary>
    public static PosAppearance ById(string id)
        => (IsKnown(id) ? id : "midnight") switch
        {
            "windowsnativeblue" => new(
                "windowsnativeblue", "Midnight blue Native",
                "#04111F", "#0B2036", "#051523", "#26445F",
                "#061727", "#081B2D", "#F4F7FC", "#96B5D1",
                "#193B5D", "#102941", "#FFFFFF", "#0B2036",
                "#05111D", "#006CA8", "#FFFFFF", NavyKeys),
            "windowsnative" => new(
                "windowsnative", "Windows Native",
                "#F3F3F3", "#FFFFFF", "#FFFFFF", "#D1D1D1",
                "#FFFFFF", "#F7F7F7", "#1A1A1A", "#5C5C5C",
                "#F3F3F3", "#F3F3F3", "#1A1A1A", "#F3F3F3",
                "#F3F3F3", "#005A9E", "#FFFFFF", SilverKeys),
            "kiosk" => new(
                "kiosk", "Kiosk",
                "#FFFFFF", "#FFFFFF", "#FFFFFF", "#E5E9EC",
                "#FFFFFF", "#FAFBFC", "#202A35", "#64717C",
                "#F1F3F5", "#F1F3F5", "#202A35", "#FFFFFF",
                "#FFFFFF", "#EAF5F9", "#007DA6", KioskColors("slate")),
            "superlitecontrast" => new(
                "superlitecontrast", "Black & White",
                "#000000", "#000000", "#000000", "#FFFFFF", "#000000", "#000000",
                "#FFFFFF", "#FFFFFF", "#000000", "#000000", "#FFFFFF", "#000000",
                "#000000", "#FFFFFF", "#000000", ContrastWhiteKeys),
            "superlite" => new(
                "superlite", "Super Lite",
                "#FFFFFF", "#FFFFFF", "#FFFFFF", "#808080", "#FFFFFF", "#FFFFFF",
                "#000000", "#000000", "#808080", "#808080", "#000000", "#FFFFFF",
                "#FFFFFF", "#808080", "#000000", LiteKeys),
            "loginblue" => new(
                "loginblue", "Galaxy login blue",
                "#061322", "#152E47", "#0C2035", "#365A7A", "#0C2035", "#102A42",
                "#F2F7FC", "#ACC7DD", "#254B6A", "#183A55", "#FFFFFF", "#193B58",
                "#081727", "#245E88", "#FFFFFF", LoginKeys),
            "charcoal" => new(
                "charcoal", "Charcoal",
                "#191919", "#242424", "#1B1B1B", "#414141", "#1D1D1D", "#232323",
                "#F7F7F7", "#BEBEBE", "#383838", "#2B2B2B", "#FFFFFF", "#292929",
                "#202020", "#32516B", "#FFFFFF", CoalKeys),
            "black" => new(
                "black", "Deep black",
                "#000000", "#070707", "#000000", "#303030", "#000000", "#060606",
                "#FFFFFF", "#B9B9B9", "#191919", "#111111", "#FFFFFF", "#080808",
                "#000000", "#123B63", "#FFFFFF", BlackKeys),
            "ice" => new(
                "ice", "Ice blue",
                "#A9C3DE", "#E3EDF7", "#D8E5F1", "#AFC7DE", "#E2ECF6", "#DAE6F2",
                "#071B4B", "#28496D", "#527597", "#405F80", "#FFFFFF", "#183F65",
                "#0D2B4A", "#AFD5F8", "#061A41", IceKeys),
            "white" => new(
                "white", "White",
                "#F2F7FC", "#FFFFFF", "#F9FCFF", "#CCDDEC", "#FFFFFF", "#F8FBFF",
                "#071E4C", "#365675", "#DBEEFF", "#D0E6F9", "#081F4C", "#174873",
                "#0A2A4C", "#BEDFFF", "#062146", WhiteKeys),
            "silver" => new(
                "silver", "Silver",
                "#CDD2D9", "#EEF0F3", "#E7EAEE", "#AEB8C4", "#EEF0F3", "#E7EBEF",
                "#222C3B", "#455567", "#CDD3DA", "#BFC7D0", "#273342", "#454F5C",
                "#2C3540", "#BACFE4", "#112640", SilverKeys),
            "restaurant" => new(
                "restaurant", "Restaurant",
                "#10171B", "#232A30", "#232A30", "#414F5D",
                "#26313A", "#232A30", "#F1F5FC", "#B9CAE2",
                "#303C48", "#303C48", "#F1F5FC", "#10171B",
                "#10171B", "#354B70", "#FFFFFF", RestaurantColors("slate")),
            _ => new(
                "midnight", "Midnight blue",
                "#0A1725", "#12283C", "#0C1D2E", "#26445F", "#0D1E2F", "#102538",
                "#F4F7FC", "#96B5D1", "#193B5D", "#102941", "#FFFFFF", "#12283C",
                "#0C1D2E", "#154C7A", "#FFFFFF", NavyKeys)
        };

    /// <summary>
    /// These palettes are shared by reference between themes and tone tables; for example,
    /// SilverKeys serves both windowsnative and silver.
    /// </summary>
    private static readonly PosButtonColors NavyKeys = new("#354459", "#253246", "#162230", "#45556B", "#FFFFFF");
    private static readonly PosButtonColors CoalKeys = new("#393939", "#303030", "#252525", "#444444", "#FFFFFF");
    private static readonly PosButtonColors BlackKeys = new("#262626", "#171717", "#101010", "#343434", "#FFFFFF");
    private static readonly PosButtonColors IceKeys = new("#E3EEF9", "#D6E4F2", "#CADCEC", "#BCD1E4", "#071B4C");
    private static readonly PosButtonColors WhiteKeys = new("#FFFFFF", "#FDFEFF", "#F6FAFF", "#CDDEEE", "#08214E");
    private static readonly PosButtonColors SilverKeys = new("#E6E9ED", "#D8DDE3", "#C9CFD7", "#A8B1BD", "#202936");
    private static readonly PosButtonColors LoginKeys = new("#587998", "#3A5774", "#243C56", "#6F8AA5", "#FFFFFF");
    /// <summary>
    /// The lite and contrast palettes are internal so that IsLitePalette and other code in the
    /// assembly can compare against them.
    /// </summary>
    internal static readonly PosButtonColors LiteKeys = new("#FFFFFF", "#FFFFFF", "#FFFFFF", "#808080", "#000000");
    internal static readonly PosButtonColors LiteBlackKeys = new("#000000", "#000000", "#000000", "#808080", "#FFFFFF");
    internal static readonly PosButtonColors LiteGrayKeys = new("#808080", "#808080", "#808080", "#000000", "#000000");
    internal static readonly PosButtonColors ContrastBlackKeys = new("#000000", "#000000", "#000000", "#FFFFFF", "#FFFFFF");
    internal static readonly PosButtonColors ContrastWhiteKeys = new("#FFFFFF", "#FFFFFF", "#FFFFFF", "#000000", "#000000");

    /// <summary>
    /// This list is the registry of valid ids: IsKnown, NameFor and All all read it, and its order
    /// sets the order of All. Its names repeat the Name values in ById, so the two must be kept in
    /// step by hand.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name)> Available { get; } =
    [
        ("windowsnativeblue", "Midnight blue Native"),
        ("windowsnative", "Windows Native"),
        ("kiosk", "Kiosk"),
        ("superlitecontrast", "Black & White"),
        ("superlite", "Super Lite"),
        ("midnight", "Midnight blue"),
        ("loginblue", "Galaxy login blue"),
        ("charcoal", "Charcoal"),
        ("black", "Deep black"),
        ("ice", "Ice blue"),
        ("white", "White"),
        ("silver", "Silver"),
        ("restaurant", "Restaurant")
    ];

    /// <summary>
    /// The list holds no themes itself; every index read goes through ById.
    /// </summary>
    public static IReadOnlyList<PosAppearance> All { get; } = new OnDemandList();

    private sealed class OnDemandList : IReadOnlyList<PosAppearance>
    {
        /// <summary>
        /// The count follows Available, so the two lists cannot get out of step in length.
        /// </summary>
        public int Count => Available.Count;

        /// <summary>
        /// Each read builds a new theme, so reading the same index twice gives two separate
        /// instances.
        /// </summary>
        public PosAppearance this[int index] => ById(Available[index].Id);

        /// <summary>
        /// Enumerates by index through the indexer, so a full pass calls ById once per registered
        /// id.
        /// </summary>
        public IEnumerator<PosAppearance> GetEnumerator()
        {
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// The non-generic enumerator just forwards to the generic one.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
