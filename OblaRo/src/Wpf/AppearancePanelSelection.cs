namespace OblaRo.Wpf;

/// <summary>
/// The one appearance value handed from the appearance panel: the overlay controls
/// (style, button shape, light, login buttons, flat colours) together with the
/// modifier-display settings. The modifier fields come after ShowSaleShortcuts and
/// are not part of construction or deconstruction; they default to these values.
/// </summary>
internal sealed record AppearancePanelSelection(
    string ThemeId,
    bool SoftButtons,
    bool CenterLight,
    bool LoginButtons,
    bool FlatColors,
    bool DimDialogBackground,
    string ButtonStyle,
    bool ShowSaleShortcuts)
{
    /// <summary>
    /// Twelve is used when the panel does not set a size; indent shares that default, and colour
    /// falls back to the named ink.
    /// </summary>
    public double ModifierSize { get; init; } = 12;
    public double ModifierIndent { get; init; } = 12;
    public string ModifierColor { get; init; } = "Ink";
}
