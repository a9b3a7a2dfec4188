/*
 * Keeps a restaurant floor plan inside a canvas 1,000 units wide, with a height from 400 to
 * 20,000. It parses and checks saved JSON layouts, builds a starting layout for a list of tables,
 * and moves or reshapes tables, chairs and objects while clamping them onto the floor. Parse
 * checks the whole document, and that check then checks each area. Initial merges saved positions
 * with the current tables, grows the height to MinimumHeight, and passes each table through Move
 * with zero offsets. The margin helpers feed MinimumHeight, Fits and Move, while the area Validate
 * computes the same margins inline. Chair coordinates are offsets from their table's centre.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>Rules for the editable restaurant floor plan.</summary>
internal static class RestaurantFloorLayout
{
    internal static RestaurantLayoutDocument Parse(string json)
    {
        // The size limit counts UTF-8 bytes, not characters, so multibyte text reaches the
        // 2,000,000 limit sooner.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 2_000_000)
            throw new InvalidDataException("The saved floor layout is too large.");
        // Property names match in any casing.
        var document = JsonSerializer.Deserialize<RestaurantLayoutDocument>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Deserialize returns null for a JSON null literal.
        if (document is null) throw new InvalidDataException("The saved floor layout is unavailable.");
        Validate(document);
        return document;
    }
    internal static void Validate(RestaurantLayoutDocument document)
    {
        // Only format 1 is accepted, the revision must be non-blank, and there may be at most 200
        // areas.
        if (document.Format != 1 || string.IsNullOrWhiteSpace(document.Revision) ||
            document.Areas is null || document.Areas.Count > 200)
            throw new InvalidDataException("Invalid saved floor layout.");
        // The area check throws ArgumentException rather than InvalidDataException, so callers of
        // Parse can see either type.
        foreach (var area in document.Areas.Values)
            Validate(area);
    }
    /// <summary>
    /// Builds new arrays for the tables, each table's chairs and the objects, so array edits on the
    /// copy leave the original alone. The element records themselves are reused.
    /// </summary>
    internal static RestaurantAreaLayout Copy(RestaurantAreaLayout area) => area with
    {
        Tables = [.. area.Tables.Select(t => t with { Chairs = [.. t.Chairs] })],
        Objects = [.. area.Objects]
    };
    internal static RestaurantAreaLayout Initial(
        IReadOnlyList<RestaurantTable> tables, RestaurantAreaLayout? saved)
    {
        var rendered = tables.Select((table, index) =>
        {
            // A saved table is matched by Id, and saved tables missing from the list are dropped.
            var item = saved?.Tables.FirstOrDefault(t => t.Id == table.Id);
            var chairs = Enumerable.Range(0, table.Seats)
                .Select(i =>
                {
                    // Spaces the seats evenly around an 84 by 73 ellipse, starting at the top.
                    // With 4 seats this gives (0,-73), (84,0), (0,73) and (-84,0), with angles 0,
                    // 90, 0 and 90. Zero seats gives no chairs.
                    var angle = -Math.PI / 2 + i * Math.PI * 2 / table.Seats;
                    var x = Math.Round(Math.Cos(angle) * 84);
                    var y = Math.Round(Math.Sin(angle) * 73);
                    return new RestaurantChairPosition(x, y, Math.Abs(x) > Math.Abs(y) ? 90 : 0);
                }).ToArray();
            // New tables go into a four-column grid. Index 5, for example, lands at (375, 320). A
            // saved table keeps its chairs only when their count still equals the seat count.
            return item is null
                ? new RestaurantTablePosition(table.Id, 125 + index % 4 * 250,
                    120 + index / 4 * 200, table.Seats <= 2, chairs)
                : item with { Chairs = item.Chairs.Length == table.Seats ? [.. item.Chairs] : chairs };
        }).ToArray();
        var objects = saved is null ? [] : saved.Objects.ToArray();
        // The default height is 600 when nothing is saved.
        var area = new RestaurantAreaLayout(saved?.Height ?? 600, rendered) { Objects = objects };
        // Grows the height to fit every item, never below 400 or above 20,000.
        var height = Math.Min(20_000, Math.Max(area.Height, MinimumHeight(area)));
        // A zero-offset Move clamps each table and its chairs into the floor at the final height.
        return area with { Height = height, Tables = [.. rendered.Select(t => Move(t, 0, 0, height))] };
    }
    /// <summary>
    /// Half-height of a table. It is 70, enlarged only when the scale is above 1.
    /// </summary>
    internal static double TableMargin(RestaurantTablePosition t) => 70 * Math.Max(1, t.Scale);
    /// <summary>
    /// Half-width of a table. Rectangles use 110, so a rectangle at scale 1.5 needs 165.
    /// </summary>
    internal static double TableMarginX(RestaurantTablePosition t) => (t.Rectangle ? 110 : 70) * Math.Max(1, t.Scale);
    /// <summary>
    /// A chair needs 10 up to scale 1, then 20 times its scale, so scale 1.5 needs 30.
    /// </summary>
    internal static double ChairMargin(RestaurantChairPosition c) => c.Scale > 1 ? 20 * c.Scale : 10;
    /// <summary>
    /// A turn of 90 or 270 swaps width and height. A 100 by 40 object at 90 degrees needs (24, 54),
    /// which includes 4 of padding.
    /// </summary>
    internal static (double X, double Y) ObjectMargins(RestaurantFloorObject o) => o.Angle is 90 or 270
        ? (o.Height * o.Scale / 2 + 4, o.Width * o.Scale / 2 + 4)
        : (o.Width * o.Scale / 2 + 4, o.Height * o.Scale / 2 + 4);
    /// <summary>
    /// The lowest bottom edge of any object, table or chair, rounded up, with 400 as the floor.
    /// </summary>
    internal static double MinimumHeight(RestaurantAreaLayout area) => Math.Ceiling(new[] { 400.0 }
        .Concat(area.Objects.Select(o => o.Y + ObjectMargins(o).Y))
        .Concat(area.Tables.SelectMany(t => new[] { t.Y + TableMargin(t) }
            .Concat(t.Chairs.Select(c => t.Y + c.Y + ChairMargin(c)))))
        .Max());
    /// <summary>
    /// True only when the table and every chair stay within 0 to 1,000 across and 0 to height down.
    /// </summary>
    internal static bool Fits(RestaurantTablePosition t, double height) =>
        t.X >= TableMarginX(t) && t.X <= 1_000 - TableMarginX(t) &&
        t.Y >= TableMargin(t) && t.Y <= height - TableMargin(t) &&
        t.Chairs.All(c => t.X + c.X >= ChairMargin(c) && t.X + c.X <= 1_000 - ChairMargin(c) &&
            t.Y + c.Y >= ChairMargin(c) && t.Y + c.Y <= height - ChairMargin(c));
    internal static bool Fits(RestaurantFloorObject o, double height)
    {
        var margins = ObjectMargins(o);
        return o.X >= margins.X && o.X <= 1_000 - margins.X && o.Y >= margins.Y && o.Y <= height - margins.Y;
    }
    private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
    internal static RestaurantTablePosition Move(RestaurantTablePosition t, double dx, double dy,
        double height, int? chair = null)
    {
        // With a chair index, only that chair moves relative to its table. An index out of range
        // leaves every chair unchanged.
        if (chair is int selected)
            return t with
            {
                Chairs = [.. t.Chairs.Select((c, i) =>
                {
                    if (i != selected) return c;
                    var margin = ChairMargin(c);
                    // Keeps the offset within ±220 and the chair inside the floor. With the table
                    // at X 100 and a margin of 10, the lower bound is -90.
                    var x = Math.Round(Clamp(c.X + dx, Math.Max(-220, margin - t.X),
                        Math.Min(220, 1_000 - margin - t.X)));
                    var y = Math.Round(Clamp(c.Y + dy, Math.Max(-220, margin - t.Y),
                        Math.Min(220, height - margin - t.Y)));
                    // Recomputes the angle so the chair faces along its longer offset axis.
                    return c with { X = x, Y = y, Angle = Math.Abs(x) > Math.Abs(y) ? 90 : 0 };
                })]
            };
        // The table's allowed range is the tightest of its own margin and each chair's. A chair at
        // X -84 with a margin of 10 forces X to at least 94. If the bounds cross, Clamp returns
        // the lower bound.
        var left = new[] { TableMarginX(t) }.Concat(t.Chairs.Select(c => ChairMargin(c) - c.X)).Max();
        var right = new[] { 1_000 - TableMarginX(t) }.Concat(t.Chairs.Select(c => 1_000 - ChairMargin(c) - c.X)).Min();
        var top = new[] { TableMargin(t) }.Concat(t.Chairs.Select(c => ChairMargin(c) - c.Y)).Max();
        var bottom = new[] { height - TableMargin(t) }.Concat(t.Chairs.Select(c => height - ChairMargin(c) - c.Y)).Min();
        return t with { X = Math.Round(Clamp(t.X + dx, left, right)), Y = Math.Round(Clamp(t.Y + dy, top, bottom)) };
    }
    internal static RestaurantFloorObject Move(RestaurantFloorObject o, double dx, double dy, double height)
    {
        // Unlike tables and chairs, object positions are not rounded.
        var margins = ObjectMargins(o);
        return o with
        {
            X = Clamp(o.X + dx, margins.X, 1_000 - margins.X),
            Y = Clamp(o.Y + dy, margins.Y, height - margins.Y)
        };
    }
    internal static RestaurantTablePosition Shape(RestaurantTablePosition t, string shape)
    {
        // Scales chair X offsets by the ratio of the new width to the old, 200 for a rectangle and
        // 130 otherwise. Going from rectangle to round, X 84 becomes 55. Y offsets and angles stay
        // as they were.
        var ratio = (shape == "rectangle" ? 200 : 130) / (t.Rectangle ? 200.0 : 130);
        return t with
        {
            Round = shape == "round", Rectangle = shape == "rectangle",
            Chairs = [.. t.Chairs.Select(c => c with { X = Math.Round(Clamp(c.X * ratio, -220, 220)) })]
        };
    }
    /// <summary>
    /// Throws ArgumentException. Tables and objects share one ordinal Id set, so an object cannot
    /// reuse a table's Id.
    /// </summary>
    internal static void Validate(RestaurantAreaLayout area)
    {
        if (area is null || !double.IsFinite(area.Height) || area.Height is < 400 or > 20_000 ||
            area.Tables is null || area.Tables.Length > 500 || area.Objects is null || area.Objects.Length > 200)
            throw new ArgumentException("Invalid floor dimensions.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in area.Tables)
        {
            if (table is null || string.IsNullOrWhiteSpace(table.Id) || !ids.Add(table.Id) ||
                !double.IsFinite(table.X) || !double.IsFinite(table.Y) || !double.IsFinite(table.Scale) ||
                table.Scale is < 0.2 or > 2 || (table.Round && table.Rectangle) ||
                table.Chairs is null || table.Chairs.Length > 99)
                throw new ArgumentException("Keep each table inside the floor plan.");
            // These repeat TableMargin and TableMarginX and must stay in step with them.
            var tableRadiusY = 70 * Math.Max(1, table.Scale);
            var tableRadiusX = (table.Rectangle ? 110 : 70) * Math.Max(1, table.Scale);
            if (table.X < tableRadiusX || table.X > 1_000 - tableRadiusX ||
                table.Y < tableRadiusY || table.Y > area.Height - tableRadiusY)
                throw new ArgumentException("Move the table away from the edge before increasing its size.");
            foreach (var chair in table.Chairs)
            {
                // A chair must sit within 220 of its table centre on each axis and face 0 or 90.
                if (chair is null || !double.IsFinite(chair.X) || !double.IsFinite(chair.Y) ||
                    Math.Abs(chair.X) > 220 || Math.Abs(chair.Y) > 220 || !double.IsFinite(chair.Scale) ||
                    chair.Scale is < 0.2 or > 2 || chair.Angle is not (0 or 90))
                    throw new ArgumentException("Keep each chair inside the floor plan and near its table.");
                // This repeats ChairMargin.
                var margin = chair.Scale > 1 ? 20 * chair.Scale : 10;
                if (table.X + chair.X < margin || table.X + chair.X > 1_000 - margin ||
                    table.Y + chair.Y < margin || table.Y + chair.Y > area.Height - margin)
                    throw new ArgumentException("Move the chair away from the edge before increasing its size.");
            }
        }
        foreach (var item in area.Objects)
        {
            // Labels have at most 40 characters and no control characters. Squares and circles
            // need equal width and height.
            if (item is null || string.IsNullOrWhiteSpace(item.Id) || item.Id.Length > 64 || !ids.Add(item.Id) ||
                item.Shape is not ("rectangle" or "square" or "circle" or "capsule" or "wall") ||
                item.Label is null || item.Label.Length > 40 || item.Label.Any(char.IsControl) ||
                !double.IsFinite(item.X) || !double.IsFinite(item.Y) ||
                !double.IsFinite(item.Width) || item.Width is < 10 or > 600 ||
                !double.IsFinite(item.Height) || item.Height is < 10 or > 600 ||
                !double.IsFinite(item.Scale) || item.Scale is < 0.2 or > 2 ||
                item.Angle is not (0 or 90 or 180 or 270) ||
                (item.Shape is "square" or "circle" && item.Width != item.Height))
                throw new ArgumentException("Choose a valid floor object, size and label.");
            // This repeats ObjectMargins.
            var sideways = item.Angle is 90 or 270;
            var halfWidth = (sideways ? item.Height : item.Width) * item.Scale / 2 + 4;
            var halfHeight = (sideways ? item.Width : item.Height) * item.Scale / 2 + 4;
            if (item.X < halfWidth || item.X > 1_000 - halfWidth ||
                item.Y < halfHeight || item.Y > area.Height - halfHeight)
                throw new ArgumentException("Keep each object inside the floor plan.");
        }
    }
}
