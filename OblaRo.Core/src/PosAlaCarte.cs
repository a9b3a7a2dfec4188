/*
 * Builds an "a la carte" folder of product lists from departments and sections, and tracks
 * navigation through it. Group gives each configured menu with a positive List a legacy source.
 * When any department or section exists, it also adds one folder, an entry per department and an
 * entry per section outside those departments, all with fresh ids. PosAlaCarteNavigation holds the
 * menu set, the current folder and the product mode for one session, moves down and back up, and
 * remembers a filter and page per folder.
 */
namespace OblaRo.Core;

/// <summary>
/// Kind decides which fields Matches reads: Id alone, Id with RelatedSectionId, or Id with
/// RelatedSectionIds.
/// </summary>
public sealed record PosProductListSource(PosProductListKind Kind, int Id,
    int? RelatedSectionId = null)
{
    public IReadOnlyList<int> RelatedSectionIds { get; init; } = Array.Empty<int>();

    /// <summary>The plain product list of a menu entry (no department or section filter).</summary>
    public static PosProductListSource Normal { get; } = new(PosProductListKind.LegacyMenu, 0);
}

public static class PosAlaCarteMenus
{
    public static IReadOnlyList<PosMenu> Group(IReadOnlyList<PosMenu> configured,
        IReadOnlyList<PosSection> departments, IReadOnlyList<PosSection> sections)
    {
        // Fresh ids count up from int.MinValue, skipping 0 and every configured Id, Parent and
        // List; checked makes running past int.MaxValue throw.
        int next = int.MinValue;
        HashSet<int> used = configured.SelectMany(x => new[] { x.Id, x.Parent, x.List })
            .Append(0).ToHashSet();
        int MakeId()
        {
            while (used.Contains(next)) next = checked(next + 1);
            int result = next;
            used.Add(result);
            next = checked(next + 1);
            return result;
        }

        PosMenu[] normalized = configured.Select(x => x.List > 0
            ? x with { ProductSource = new(PosProductListKind.LegacyMenu, x.List) }
            : x).ToArray();

        if (departments.Count == 0 && sections.Count == 0)
            return normalized;

        PosMenu folder = new(MakeId(), "Menu a la carte", "", 0, 0, 0, false, "", 0, false)
        { AlaCarteFolder = true };
        List<PosMenu> generated = new();
        var departmentIds = departments.Select(x => x.Id).ToHashSet();
        foreach (PosSection department in departments.OrderBy(x => x.Id))
        {
            PosSection[] sub = sections.Where(x => x.DepartmentId == department.Id)
                .OrderBy(x => x.Id).ToArray();
            int id = MakeId();
            // A department without an image borrows one only when it has exactly one section.
            string image = string.IsNullOrWhiteSpace(department.Image) && sub.Length == 1
                ? sub[0].Image : department.Image;
            // Example: department 4 with sections 7 and 9 becomes DepartmentWithSections listing
            // both; with only section 7 it becomes DepartmentWithSection(4, 7); with no sections
            // it becomes Department(4).
            PosProductListSource source = sub.Length switch
            {
                0 => new(PosProductListKind.Department, department.Id),
                1 => new(PosProductListKind.DepartmentWithSection, department.Id, sub[0].Id),
                _ => new(PosProductListKind.DepartmentWithSections, department.Id)
                {
                    RelatedSectionIds = Array.AsReadOnly(sub.Select(x => x.Id).ToArray())
                },
            };
            generated.Add(new(id, department.Name, "", folder.Id, 0, 0,
                false, image, 0, false) { ProductSource = source });
        }
        foreach (PosSection section in sections
            .Where(x => !x.DepartmentId.HasValue || !departmentIds.Contains(x.DepartmentId.Value))
            .OrderBy(x => x.Id))
        {
            generated.Add(new(MakeId(), section.Name, "", folder.Id, 0, 0, false,
                section.Image, 0, false)
            { ProductSource = new(PosProductListKind.Section, section.Id) });
        }

        return new[] { folder }.Concat(normalized).Concat(generated).ToArray();
    }

    /// <summary>
    /// For the combined kinds, a department match or a section match is enough; LegacyMenu never
    /// matches here.
    /// </summary>
    public static bool Matches(PosProductListSource source, int department, int section) => source.Kind switch
    {
        PosProductListKind.Department => source.Id == department,
        PosProductListKind.Section => source.Id == section,
        PosProductListKind.DepartmentWithSection => source.Id == department
                                                    || source.RelatedSectionId == section,
        PosProductListKind.DepartmentWithSections => source.Id == department
                                                     || source.RelatedSectionIds.Contains(section),
        _ => false,
    };
}

public sealed class PosAlaCarteNavigation
{
    private IReadOnlyList<PosMenu> menus = Array.Empty<PosMenu>();
    private int? rootId, folderId;
    /// <summary>
    /// This is true while an entry's products are shown; Items still lists the folder that entry
    /// came from.
    /// </summary>
    private bool products;
    private readonly Dictionary<int, (string Filter, int Page)> positions = new();
    public bool Open => rootId is { };
    public bool Browsing => Open && !products;
    public int? FolderId => folderId;
    public string Title { get; private set; } = "";
    public IReadOnlyList<PosMenu> Items => Open
        ? menus.Where(x => x.Parent == folderId).ToArray() : Array.Empty<PosMenu>();

    public bool Start(IReadOnlyList<PosMenu> available, PosMenu root)
    {
        // Starting needs a folder flagged AlaCarteFolder that is taken from the given list, and it
        // drops any positions left from an earlier session.
        if (!root.AlaCarteFolder || !available.Contains(root)) return false;
        Clear();
        menus = available;
        rootId = folderId = root.Id;
        Title = root.Name;
        return true;
    }
    public void Remember(string filter, int page)
    {
        // Positions are kept per folder and only while browsing; a negative page is stored as 0.
        if (Browsing && folderId is { } id) positions[id] = (filter, Math.Max(0, page));
    }
    public (string Filter, int Page) Position => folderId is { } id && positions.TryGetValue(id, out var p)
        ? p : ("", 0);
    public PosMenu? Entry(int id) => Browsing ? Items.FirstOrDefault(x => x.Id == id) : null;
    public bool EnterFolder(int id)
    {
        PosMenu? item = Entry(id);
        // Only entries that have no product source and do have children can be entered.
        if (item is null || item.ProductSource is not null || !menus.Any(x => x.Parent == id))
            return false;
        folderId = id;
        Title = item.Name;
        return true;
    }
    public bool EnterProducts(PosMenu item)
    {
        // Fails in product mode, where Entry returns null, and for items that do not equal a child
        // of the current folder.
        if (item.ProductSource is null || Entry(item.Id) != item) return false;
        products = true;
        Title = item.Name;
        return true;
    }
    public bool Back()
    {
        if (!Open) return false;
        // Each call takes one step: leave products, or else go up a level, or else, at the root,
        // end the session and return false.
        if (products) products = false;
        else if (folderId == rootId) { Clear(); return false; }
        else folderId = menus.FirstOrDefault(x => x.Id == folderId)?.Parent ?? rootId;
        Title = menus.FirstOrDefault(x => x.Id == folderId)?.Name ?? "Menu a la carte";
        return true;
    }
    public void Clear() { menus = Array.Empty<PosMenu>(); positions.Clear(); rootId = folderId = null;
        products = false; Title = ""; }
}
