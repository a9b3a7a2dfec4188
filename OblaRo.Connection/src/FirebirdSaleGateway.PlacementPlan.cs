/*
 * Plans one restaurant catalog placement inside an open Firebird transaction by reading the
 * current rows and computing the intended change, with no writes. PlacementPlanAsync checks which
 * selectors each action allows, loads the affected rows through the Placement helpers into a keyed
 * state map and rejects conflicts unless allowExisting is set. It then applies the action to a
 * state built by CopyPlacementState from that map. It hashes both states into a
 * RestaurantCatalogPlacement along with an activity text. The returned PlacementPlan carries that
 * placement and both state maps.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway,
    ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway,
    ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    /// <summary>
    /// Zero in department, section, parent or classId means not chosen, and each action branch
    /// below fixes which of them must be zero or positive.
    /// </summary>
    private static async Task<PlacementPlan> PlacementPlanAsync(
        FbConnection db, FbTransaction tx, int id, RestaurantCatalogAction action,
        int department, int section, int parent, int classId,
        bool allowExisting, RestaurantModifierOption? retainedOption,
        CancellationToken ct)
    {
        // Enum.IsDefined rejects integers cast to the enum that name no member, so every later
        // branch sees a declared action.
        if (!Enum.IsDefined(action) || id <= 0 ||
            department < 0 || section < 0 || parent < 0 || classId < 0)
        {
            throw new ArgumentException("Invalid existing restaurant record.");
        }
        // State is keyed by role name, such as department, section, item, parent, class, links or
        // options, and the ordinal comparer makes those lookups case-exact.
        Dictionary<string, List<string[]>> before =
            new(StringComparer.Ordinal);
        RestaurantModifierOption? option = null;
        string[]? record = null;
        CatalogItem? item = null;
        // Every branch either assigns activity or throws, which keeps it definitely assigned at
        // the constructor call.
        string activity;
        if (action == RestaurantCatalogAction.ShowDepartment)
        {
            if (department != 0 || section != 0 || parent != 0 || classId != 0)
            {
                throw new ArgumentException(
                    "Choose only the existing department.");
            }
            string[] menu = await PlacementGroup(db, tx, "DPTO", id, ct);
            record = menu;
            before["department"] = [record];
            activity = "Show menu: " + record[1];
            // Index 2 of a DPTO row is read as the visibility flag, so an already visible menu is
            // a conflict unless allowExisting is true.
            if (!allowExisting && PlacementInt(record[2]) == 1)
            {
                throw new SaleConflictException("This menu is already visible.");
            }
        }
        else if (action == RestaurantCatalogAction.ShowSection)
        {
            if (department <= 0 || section != 0 || parent != 0 || classId != 0)
            {
                throw new ArgumentException(
                    "Choose the current menu for this section.");
            }
            record = await PlacementGroup(db, tx, "SECTION", id, ct);
            string[] menu = await PlacementGroup(db, tx, "DPTO", department, ct);
            // For a SECTION row, index 2 must equal the chosen department and index 3 is its
            // visibility, while the owning menu must itself be visible.
            if (PlacementInt(record[2]) != department ||
                PlacementInt(menu[2]) != 1)
            {
                throw new SaleConflictException(
                    "Choose a section belonging to the visible current menu.");
            }
            before["section"] = [record];
            before["department"] = [menu];
            activity = "Show section: " + record[1] + " · Menu: " + menu[1];
            if (!allowExisting && PlacementInt(record[3]) == 1)
            {
                throw new SaleConflictException("This section is already visible.");
            }
        }
        else if (action == RestaurantCatalogAction.MoveItem)
        {
            if (department <= 0 || parent != 0 || classId != 0)
            {
                throw new ArgumentException(
                    "Choose a destination menu for the existing item.");
            }
            item = await PlacementItem(db, tx, id, ct);
            PlacementItemState(before, "item", item);
            string[] menu = await PlacementGroup(db, tx, "DPTO", department, ct);
            before["department"] = [menu];
            if (PlacementInt(menu[2]) != 1)
            {
                throw new SaleConflictException("The destination menu is hidden.");
            }
            // A section of 0 moves the item to the whole menu, so this label is shown and no
            // section row is loaded.
            string sectionName = "All sections";
            if (section > 0)
            {
                string[] selectedSection = await PlacementGroup(
                    db, tx, "SECTION", section, ct);
                if (PlacementInt(selectedSection[2]) != department ||
                    PlacementInt(selectedSection[3]) != 1)
                {
                    throw new SaleConflictException(
                        "The destination section is hidden or belongs to another menu.");
                }
                before["section"] = [selectedSection];
                // A null section name becomes empty text in the activity.
                sectionName = selectedSection[1] ?? string.Empty;
            }
            string itemName = item.Text("DESCRIP");
            string currentMenu = await ClassificationName(
                db, tx, "DPTO", (int)item.Number("DPTO"), ct);
            string currentSection = await ClassificationName(
                db, tx, "SECTION", (int)item.Number("SECTION"), ct);
            activity = "Move " + itemName + " from " +
                currentMenu + " / " + currentSection + " to " + menu[1] +
                " / " + sectionName + ". BackOffice classification will change.";
            // The conflict needs both fields to match, so an item already in menu 4 with section 0
            // still moves when section 2 is chosen.
            if (!allowExisting && item.Number("DPTO") == department &&
                item.Number("SECTION") == section)
            {
                throw new SaleConflictException(
                    "This item already belongs to the selected menu and section.");
            }
        }
        else
        {
            // This branch handles the modifier actions: for LinkModifierClass, id is the class and
            // classId must be 0, and for AddModifierItem, id is the item and classId names the
            // class.
            if (department != 0 || section != 0 || parent <= 0 ||
                (action == RestaurantCatalogAction.LinkModifierClass &&
                    classId != 0) ||
                (action == RestaurantCatalogAction.AddModifierItem &&
                    classId <= 0))
            {
                throw new ArgumentException(
                    "Choose the existing product and modifier class.");
            }
            CatalogItem parentState = await PlacementItem(db, tx, parent, ct);
            PlacementItemState(before, "parent", parentState);
            // For example, linking with id 7 loads class 7, while adding item 12 with classId 3
            // loads class 3.
            int desiredClass = action ==
                RestaurantCatalogAction.LinkModifierClass ?
                id : classId;
            record = await PlacementClass(db, tx, desiredClass, ct);
            before["class"] = [record];
            if (action == RestaurantCatalogAction.LinkModifierClass)
            {
                List<string[]> links = await PlacementRows(db, tx,
                    "SELECT IDITEM,IDMODIFIER,DESCRIP FROM ITEMS_MODI WHERE IDITEM=@id",
                    parent, ct);
                before["links"] = links;
                if (!allowExisting && links.Any(row => PlacementInt(row[1]) == id))
                {
                    throw new SaleConflictException(
                        "This modifier class is already assigned to the product.");
                }
                await ValidatePlacementTree(db, tx, parent, id, null, ct);
                activity = "Add modifier class " + record[1] + " to " +
                    parentState.Text("DESCRIP");
            }
            else
            {
                // An item can be added only to a class the parent product already uses, as
                // reported by PlacementContainsClass.
                if (!await PlacementContainsClass(
                        db, tx, parent, classId, ct))
                {
                    throw new SaleConflictException(
                        "The selected modifier class is not part of this product.");
                }
                item = await PlacementItem(db, tx, id, ct);
                PlacementItemState(before, "item", item);
                List<string[]> options = await PlacementRows(db, tx,
                    "SELECT " + string.Join(',', PlacementOptionColumns) +
                    " FROM TOMODIFIER WHERE CODMENU=@id", classId, ct);
                before["options"] = options;
                // Index 2 of each TOMODIFIER row is compared as the option's item id.
                if (!allowExisting && options.Any(row => PlacementInt(row[2]) == id))
                {
                    throw new SaleConflictException(
                        "This item already exists in the selected modifier class.");
                }
                // Records whether the added item has modifier links of its own, and this is passed
                // to the option as 1 or 0.
                bool hasOwnTree = await Count(db, tx,
                    "SELECT COUNT(*) FROM ITEMS_MODI WHERE IDITEM=@value",
                    id, ct) > 0;
                // Text fields are clipped to 20 or 40 characters. The position reuses
                // retainedOption when given, otherwise it is one past the highest index 12 value:
                // positions 0, 2 and 5 give 6, and an empty class gives -1 + 1 = 0. The checked
                // sum throws OverflowException at int.MaxValue.
                option = new RestaurantModifierOption(
                    classId,
                    ClipPlacement(record[1] ?? string.Empty, 20),
                    id,
                    ClipPlacement(item.Text("DESCRIP"), 40),
                    item.Text("BARCODE"), 5,
                    ClipPlacement(item.Text("IMAGE_PATH"), 40), 0,
                    item.Number("PRICE1"), item.Number("COST"), 0, 0,
                    retainedOption != null
                        ? retainedOption.Position
                        : checked(1 + options.Select(row =>
                            PlacementInt(row[12])).DefaultIfEmpty(-1).Max()),
                    1, 0,
                    (int)item.Number("TAX1"), (int)item.Number("TAX2"),
                    (int)item.Number("TAX3"), hasOwnTree ? 1 : 0, 0);
                // The tree check receives the candidate option and no class id, the opposite of
                // the link case above.
                await ValidatePlacementTree(db, tx, parent, 0, option, ct);
                activity = "Add " + item.Text("DESCRIP") + " to " +
                    record[1] + " · price " +
                    option.Price.ToString("0.00",
                        CultureInfo.InvariantCulture) +
                    ". This shared class changes for every product that uses it.";
            }
        }

        // The intended change is applied to the state built from before, and each state is hashed
        // separately below.
        Dictionary<string, List<string[]>> after =
            CopyPlacementState(before);
        switch (action)
        {
            case RestaurantCatalogAction.ShowDepartment:
                // Marks the department row visible in the planned state.
                after["department"][0][2] = "1";
                break;
            case RestaurantCatalogAction.ShowSection:
                after["section"][0][3] = "1";
                break;
            case RestaurantCatalogAction.MoveItem:
            {
                // item was assigned in the MoveItem branch, so the null-forgiving operator holds.
                // The planned row takes the new DPTO and SECTION values and USERS set to 999.
                CatalogItem moved = item!
                    .Set("DPTO", department.ToString(CultureInfo.InvariantCulture))
                    .Set("SECTION", section.ToString(CultureInfo.InvariantCulture))
                    .Set("USERS", 999.ToString(CultureInfo.InvariantCulture));
                PlacementItemState(after, "item", moved);
                break;
            }
            case RestaurantCatalogAction.LinkModifierClass:
                // When allowExisting let an existing link through, no duplicate is appended, so
                // links stays equal to the loaded rows.
                if (!after["links"].Any(row =>
                    PlacementInt(row[1]) == id))
                {
                    // The new row follows the SELECT column order of IDITEM, IDMODIFIER and
                    // DESCRIP, with the class name taken from the loaded class row.
                    after["links"].Add([
                        parent.ToString(CultureInfo.InvariantCulture),
                        id.ToString(CultureInfo.InvariantCulture),
                        record![1]]);
                }
                break;
            case RestaurantCatalogAction.AddModifierItem:
                // Same duplicate guard as for links, matching on index 2 as the item id.
                if (!after["options"].Any(row =>
                    PlacementInt(row[2]) == id))
                {
                    after["options"].Add(option!.Values());
                }
                break;
        }
        // Both hashes travel with the placement, so the planned change is identified by its start
        // and end states.
        RestaurantCatalogPlacement placement = new(
            action, id, department, section, parent, classId,
            PlacementHash(before), PlacementHash(after),
            activity, option);
        // Validate runs only for new placements, because a replay with allowExisting may
        // legitimately plan no change.
        if (!allowExisting)
        {
            placement.Validate();
        }
        return new PlacementPlan(placement, before, after);
    }
}
