/*
 * Immutable records carry restaurant catalog data: department and section groups, one page of
 * products with a flag for further pages, a selectable catalog entry, and a modifier option that
 * can flatten itself into strings.
 */
namespace OblaRo.Core;

public sealed record RestaurantCatalogTree(
    IReadOnlyList<RestaurantCatalogGroup> Departments,
    IReadOnlyList<RestaurantCatalogGroup> Sections);

public sealed record RestaurantProductPage(
    IReadOnlyList<PosProduct> Products,
    int Page,
    bool HasMore);

/// <summary>
/// When they are omitted, DepartmentId and SectionId default to 0 and Visible to false.
/// </summary>
public sealed record RestaurantCatalogChoice(
    int Id,
    string Name,
    int DepartmentId = 0,
    int SectionId = 0,
    bool Visible = false);

public sealed record RestaurantModifierOption(
    int ClassId,
    string ClassName,
    int ItemId,
    string Description,
    string Barcode,
    int ButtonColor,
    string Image,
    int Type,
    decimal Price,
    decimal Cost,
    int Pizza,
    int Quantity,
    int Position,
    int Active,
    int Checked,
    int Tax1,
    int Tax2,
    int Tax3,
    int Modifier,
    int CheckAlways)
{
    /// <summary>
    /// Returns the twenty fields as strings in declaration order, so each array index matches a
    /// constructor parameter.
    /// </summary>
    public string[] Values() => new[]
    {
        N(ClassId), ClassName, N(ItemId), Description, Barcode, N(ButtonColor), Image, N(Type),
        D(Price), D(Cost), N(Pizza), N(Quantity), N(Position), N(Active), N(Checked), N(Tax1),
        N(Tax2), N(Tax3), N(Modifier), N(CheckAlways)
    };

    private static string N(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture always writes '.' as the decimal separator, and "G29" drops trailing
    /// zeros, so 12.50m becomes "12.5".
    /// </summary>
    private static string D(decimal value) => value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
}
