/*
 * Immutable POS menu entry holding identity, parent, colour, list and kitchen flags; product
 * source defaults to Normal.
 */
namespace OblaRo.Core;

public sealed record PosMenu(
    int Id,
    string Name,
    string Code,
    int Parent,
    int Color,
    int List,
    bool Lottery,
    string Image = "",
    int HeadPage = 0,
    bool PrintForKitchen = false)
{
    public PosProductListSource ProductSource { get; init; } = PosProductListSource.Normal;

    public bool AlaCarteFolder { get; init; }
}
