/*
 * Describes one restaurant catalog change and builds the key it is queued under. Table maps the
 * action to a target table name, and ResultId picks which id identifies the result; QueueKey joins
 * the two. Validate checks the shared fields first, then which ids each action requires, then the
 * modifier option's format.
 */
using System.Globalization;

namespace OblaRo.Core;

/// <summary>
/// Immutable catalog change together with the queue key it is sent under.
/// </summary>
public sealed record RestaurantCatalogPlacement(RestaurantCatalogAction Action, int SubjectId, int DepartmentId,
    int SectionId, int ParentItemId, int ModifierClassId, string BeforeHash, string AfterHash, string Summary,
    RestaurantModifierOption? Option = null)
{
    /// <summary>
    /// Any Action outside the five listed throws here, so reading Table or QueueKey on an undefined
    /// action fails even before Validate runs.
    /// </summary>
    public string Table => Action switch { RestaurantCatalogAction.ShowDepartment => "DPTO",
        RestaurantCatalogAction.ShowSection => "SECTION",
        RestaurantCatalogAction.MoveItem => "ITEMS",
        RestaurantCatalogAction.LinkModifierClass => "ITEMS_MODI",
        RestaurantCatalogAction.AddModifierItem => "TOMODIFIER",
        _ => throw new ArgumentOutOfRangeException()
    };
    /// <summary>
    /// Modifier actions are keyed by their parent rather than the subject: AddModifierItem with
    /// ModifierClassId 7 gives QueueKey "TOMODIFIER:7", and LinkModifierClass uses ParentItemId.
    /// </summary>
    public int ResultId => Action switch { RestaurantCatalogAction.LinkModifierClass => ParentItemId,
        RestaurantCatalogAction.AddModifierItem => ModifierClassId, _ => SubjectId };
    /// <summary>
    /// Invariant culture keeps the digits of the key the same whatever the current culture is.
    /// </summary>
    public string QueueKey => Table + ':' + ResultId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public void Validate()
    {
        // Equal hashes mean nothing changed, so the change is rejected. Summary must be 1 to 500
        // characters with no control characters.
        if (!Enum.IsDefined(Action) || SubjectId <= 0 || DepartmentId < 0 || SectionId < 0 || ParentItemId < 0 ||
            ModifierClassId < 0 || !CommercialCloseoutQueueRules.IsIdentity(BeforeHash) ||
            !CommercialCloseoutQueueRules.IsIdentity(AfterHash) || BeforeHash == AfterHash ||
            string.IsNullOrWhiteSpace(Summary) || Summary.Length > 500 || Summary.Any(char.IsControl))
            throw new ArgumentException("The restaurant catalog selection is invalid or unchanged.");
        // Each action fixes which destination ids must be zero and which must be positive. Only
        // AddModifierItem may carry an Option, and its ClassId and ItemId must equal
        // ModifierClassId and SubjectId.
        bool valid = Action switch
        {
            RestaurantCatalogAction.ShowDepartment => DepartmentId == 0 && SectionId == 0 && ParentItemId == 0 &&
                ModifierClassId == 0 && Option is null,
            RestaurantCatalogAction.ShowSection => DepartmentId > 0 && SectionId == 0 && ParentItemId == 0 &&
                ModifierClassId == 0 && Option is null,
            RestaurantCatalogAction.MoveItem => DepartmentId > 0 && ParentItemId == 0 && ModifierClassId == 0 &&
                Option is null,
            RestaurantCatalogAction.LinkModifierClass => DepartmentId == 0 && SectionId == 0 && ParentItemId > 0 &&
                ModifierClassId == 0 && Option is null,
            RestaurantCatalogAction.AddModifierItem => DepartmentId == 0 && SectionId == 0 && ParentItemId > 0 &&
                ModifierClassId > 0 && Option is not null && Option.ClassId == ModifierClassId &&
                Option.ItemId == SubjectId,
            _ => false
        };
        if (!valid) throw new ArgumentException("The restaurant catalog operation has unrelated or incomplete destinations.");
        // Price and cost must already have at most two decimals: 1.005 rounds to 1.00, differs
        // from itself and is rejected. ClassId above short.MaxValue is refused.
        if (Option is { } option && (option.ClassName is null || option.Description is null || option.Barcode is null ||
            option.Image is null || option.ClassId > short.MaxValue || option.Position < 0 ||
            option.ButtonColor != 5 || option.Type != 0 || option.Pizza != 0 || option.Quantity != 0 ||
            option.Active != 1 || option.Checked != 0 || option.CheckAlways != 0 || option.Modifier is not (0 or 1) ||
            option.Tax1 is not (0 or 1) || option.Tax2 is not (0 or 1) || option.Tax3 is not (0 or 1) ||
            option.Price < 0m || option.Cost < 0m || option.Price > 9999999999.99m || option.Cost > 9999999999.99m ||
            option.Price != decimal.Round(option.Price, 2) || option.Cost != decimal.Round(option.Cost, 2) ||
            option.ClassName.Length is < 1 or > 20 || option.Description.Length is < 1 or > 40 ||
            option.Barcode.Length is < 1 or > 20 || option.Image.Length > 40 ||
            new[] { option.ClassName, option.Description, option.Barcode, option.Image }.Any(s => s.Any(char.IsControl))))
            throw new ArgumentException("The selected modifier item does not fit the existing modifier format.");
    }
}
