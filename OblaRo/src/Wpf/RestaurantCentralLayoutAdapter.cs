/*
 * Converts restaurant floor layouts between the central document shape and the local layout
 * document shape. ToLocal copies each area's height, tables with chairs, and floor objects into
 * local records. FromLocal rebuilds geometry for every current area from the live area and table
 * lists plus any saved layout.
 */
using OblaRo.Core;

namespace OblaRo.Wpf;

internal static class RestaurantCentralLayoutAdapter
{
    /// <summary>
    /// Format is always written as 1 while Revision comes from the central document.
    /// </summary>
    internal static RestaurantLayoutDocument ToLocal(RestaurantCentralDocument doc) => new(
        Format: 1,
        Revision: doc.Revision,
        Areas: doc.Layout.Areas.ToDictionary(
            x => x.Key,
            x => new RestaurantAreaLayout(
                x.Value.Height,
                x.Value.Tables.Select(t => new RestaurantTablePosition(t.Id, t.X, t.Y, t.Round, t.Chairs.Select(c => new RestaurantChairPosition(c.X, c.Y, c.Angle) { Scale = c.Scale }).ToArray()) { Rectangle = t.Rectangle, Scale = t.Scale }).ToArray())
            {
                // Floor objects are copied field by field alongside the tables, so neither shape
                // drops them.
                Objects = x.Value.Objects.Select(o => new RestaurantFloorObject(o.Id, o.Shape, o.Label, o.X, o.Y, o.Width, o.Height, o.Angle, o.Scale)).ToArray()
            },
            StringComparer.Ordinal));

    /// <summary>
    /// Duplicate area ids make ToDictionary throw, and the ordinal comparer keeps ids differing
    /// only by case apart.
    /// </summary>
    internal static RestaurantCentralLayout FromLocal(
        IReadOnlyList<RestaurantArea> areas,
        IReadOnlyList<RestaurantTable> tables,
        RestaurantLayoutDocument saved) => new(areas.ToDictionary(
            a => a.Id,
            a =>
            {
                // An area with no saved entry leaves areaLayout null but still gets an entry.
                saved.Areas.TryGetValue(a.Id, out var areaLayout);

                // Only tables whose AreaId matches this area are passed, so a table with an
                // unknown area is left out.
                var layout = RestaurantFloorLayout.Initial(tables.Where(t => t.AreaId == a.Id).ToArray(), areaLayout);

                return new RestaurantCentralAreaGeometry(
                    layout.Height,
                    layout.Tables.Select(t => new RestaurantCentralTableGeometry(
                        t.Id,
                        t.X,
                        t.Y,
                        t.Round,
                        t.Rectangle,
                        t.Scale,
                        t.Chairs.Select(c => new RestaurantCentralChair(c.X, c.Y, c.Angle, c.Scale)).ToArray())).ToArray(),
                    layout.Objects.Select(o => new RestaurantCentralObject(o.Id, o.Shape, o.Label, o.X, o.Y, o.Width, o.Height, o.Angle, o.Scale)).ToArray());
            },
            StringComparer.Ordinal));
}
