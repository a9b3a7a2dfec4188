/*
 * Turns an SVG file into a frozen WPF ImageSource, handling a subset of SVG elements and
 * attributes, and caches each result per file and ink colour. Read loads the XML, works out the
 * drawing bounds and hands the root to ReadNode, which recurses through every element and carries
 * inherited paint settings down the tree. Helpers build polygon geometry, transform lists and
 * numbers parsed with the invariant culture. When ink is given it replaces every fill and stroke
 * colour that is not none.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace OblaRo.Wpf;

internal static class SourceArtwork
{
    /// <summary>
    /// Keyed by file path plus ink, and entries are never removed. A missing file returns null
    /// without being cached, so it is checked again on each call.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = [];

    internal static ImageSource? Read(string file, string? ink = null)
    {
        string key = file + "|" + ink; if (Cache.TryGetValue(key, out ImageSource? imageSource)) return imageSource;
        if (!File.Exists(file)) return null;
        XElement root = XDocument.Load(file).Root!;
        double[] view = Numbers($"{root.Attribute("viewBox")?.Value}");
        // A viewBox of four numbers wins, e.g. "0 0 24 24" gives a 24 by 24 rect at the origin;
        // otherwise the width and height attributes are used, each defaulting to 48.
        Rect bounds = view.Length == 4 ? new Rect(view[0], view[1], view[2], view[3]) : new Rect(0, 0, Number(root, "width", 48), Number(root, "height", 48));
        // The transparent rectangle makes the group's extent equal the full bounds even when the
        // shapes cover less, so the image keeps the viewBox size and offset.
        DrawingGroup drawing = new(); drawing.Children.Add(new GeometryDrawing(System.Windows.Media.Brushes.Transparent, null, new RectangleGeometry(bounds)));
        // Root defaults mirror the SVG initial values: black fill, no stroke, width 1, butt caps
        // and miter joins.
        drawing.Children.Add(ReadNode(root, new Paint("black", "none", 1, "butt", "miter"), ink));
        drawing.ClipGeometry = new RectangleGeometry(bounds);
        // Freezing makes the drawing immutable, which lets the cached image be reused by many
        // elements.
        drawing.Freeze();
        DrawingImage image = new(drawing); image.Freeze(); Cache[key] = image; return image;
    }
    private readonly record struct Paint(string Fill, string Stroke, double Width, string Cap, string Join);
    private static DrawingGroup ReadNode(XElement node, Paint inherited, string? ink)
    {
        // Each attribute missing on this node falls back to the parent's value, so children
        // inherit paint settings. Opacity, fill-opacity and stroke-opacity are read per node and
        // are not inherited.
        Paint paint = new(Text("fill", inherited.Fill), Text("stroke", inherited.Stroke), Number(node, "stroke-width", inherited.Width), Text("stroke-linecap", inherited.Cap), Text("stroke-linejoin", inherited.Join));
        DrawingGroup group = new() { Opacity = Number(node, "opacity", 1) };
        if (node.Attribute("transform") is { } transform) group.Transform = ParseTransform(transform.Value);
        Geometry? geometry = node.Name.LocalName switch
        {
            "path" => Geometry.Parse(Text("d", "")),
            "circle" => new EllipseGeometry(new Point(Number(node, "cx"), Number(node, "cy")), Number(node, "r"), Number(node, "r")),
            "ellipse" => new EllipseGeometry(new Point(Number(node, "cx"), Number(node, "cy")), Number(node, "rx"), Number(node, "ry")),
            "rect" => new RectangleGeometry(new Rect(Number(node, "x"), Number(node, "y"), Number(node, "width"), Number(node, "height")), Number(node, "rx"), Number(node, "ry", Number(node, "rx"))),
            "line" => new LineGeometry(new Point(Number(node, "x1"), Number(node, "y1")), new Point(Number(node, "x2"), Number(node, "y2"))),
            "polygon" or "polyline" => Points(Text("points", ""), node.Name.LocalName == "polygon"),
            _ => null
        };
        if (geometry is not null)
        {
            // A stroke of none yields no pen, so the shape is only filled.
            Brush? stroke = ToBrush(paint.Stroke, Number(node, "stroke-opacity", 1));
            Pen? pen = stroke is null ? null : new Pen(stroke, paint.Width)
            { StartLineCap = paint.Cap == "round" ? System.Windows.Media.PenLineCap.Round : paint.Cap == "square" ? System.Windows.Media.PenLineCap.Square : System.Windows.Media.PenLineCap.Flat,
              EndLineCap = paint.Cap == "round" ? System.Windows.Media.PenLineCap.Round : paint.Cap == "square" ? System.Windows.Media.PenLineCap.Square : System.Windows.Media.PenLineCap.Flat,
              LineJoin = paint.Join == "round" ? System.Windows.Media.PenLineJoin.Round : paint.Join == "bevel" ? System.Windows.Media.PenLineJoin.Bevel : System.Windows.Media.PenLineJoin.Miter };
            group.Children.Add(new GeometryDrawing(ToBrush(paint.Fill, Number(node, "fill-opacity", 1)), pen, geometry));
        }
        foreach (XElement child in node.Elements()) group.Children.Add(ReadNode(child, paint, ink));
        return group;

        string Text(string name, string fallback) => $"{node.Attribute(name)?.Value ?? fallback}";
        Brush? ToBrush(string value, double opacity)
        {
            if (value == "none") return null;
            // When ink is set it replaces every colour that is not none, giving a single-coloured
            // image that still respects none fills and strokes.
            SolidColorBrush brush = new((Color)System.Windows.Media.ColorConverter.ConvertFromString(ink ?? value));
            brush.Opacity = opacity; return brush;
        }
    }
    private static Geometry Points(string value, bool closed)
    {
        // Fewer than two numbers gives an empty geometry, and an odd trailing number is dropped by
        // the loop condition. For example, "0 0 10 0 10" begins at (0,0) and draws one segment to
        // (10,0).
        double[] numbers = Numbers(value); StreamGeometry geometry = new(); if (numbers.Length < 2) return geometry;
        using StreamGeometryContext context = geometry.Open(); context.BeginFigure(new Point(numbers[0], numbers[1]), true, closed);
        for (int index = 2; index + 1 < numbers.Length; index += 2) context.LineTo(new Point(numbers[index], numbers[index + 1]), true, false);
        return geometry;
    }
    private static Transform ParseTransform(string value)
    {
        TransformGroup group = new();
        // Each name(args) call is parsed in turn; unknown names, and matrix with other than six
        // values, become identity.
        foreach (Match match in Regex.Matches(value, @"(\w+)\s*\(([^)]*)\)"))
        {
            double[] v = Numbers(match.Groups[2].Value);
            Transform item = match.Groups[1].Value switch
            {
                "rotate" => new RotateTransform(v[0], v.Length > 2 ? v[1] : 0, v.Length > 2 ? v[2] : 0),
                "translate" => new TranslateTransform(v[0], v.Length > 1 ? v[1] : 0),
                "scale" => new ScaleTransform(v[0], v.Length > 1 ? v[1] : v[0]),
                "matrix" when v.Length == 6 => new MatrixTransform(v[0], v[1], v[2], v[3], v[4], v[5]),
                _ => System.Windows.Media.Transform.Identity
            };
            // Inserting at the front reverses the order. SVG applies the rightmost transform to
            // points first, while a TransformGroup applies its children in order, so
            // "translate(10) scale(2)" becomes [scale, translate].
            group.Children.Insert(0, item);
        }
        return group;
    }
    /// <summary>
    /// Missing or non-numeric attributes, including values with units such as "2px", give the
    /// fallback.
    /// </summary>
    private static double Number(XElement node, string name, double fallback = 0) => double.TryParse($"{node.Attribute(name)?.Value}", NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
    /// <summary>
    /// Pulls every number out of free text whatever the separators, e.g. "1,2.5-3" yields 1, 2.5
    /// and -3.
    /// </summary>
    private static double[] Numbers(string value) => [.. Regex.Matches(value, @"[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture))];
}
