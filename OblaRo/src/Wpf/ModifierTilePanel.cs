/*
 * Places children in a grid with a fixed number of equal-width columns, and each row is as tall as
 * its tallest child. Measuring records the row heights in a shared array, and arranging reads that
 * array, so arranging relies on a prior measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed class ModifierTilePanel : Panel
{
    private int _columns = 4;
    private double _gap = 8;
    private double[] _heights = Array.Empty<double>();
    internal int Columns { get => _columns;
        // The column count is clamped to at least one, which keeps the width and row divisions
        // from dividing by zero.
        set { value = Math.Max(1, value); if (_columns == value) return; _columns = value; InvalidateMeasure(); } }
    internal double Gap { get => _gap;
        set { if (_gap == value) return; _gap = value; InvalidateMeasure(); } }
    protected override Size MeasureOverride(Size constraint)
    {
        // An unbounded width, for example inside a horizontal scroller, falls back to 640. With
        // four columns and a gap of 8, each column is (640 - 24) / 4 = 154 wide.
        double available = double.IsFinite(constraint.Width) ? constraint.Width : 640;
        double width = Math.Max(0, (available - Gap * (Columns - 1)) / Columns);
        // Ceiling division gives the row count: 9 children in 4 columns make 3 rows.
        _heights = new double[(InternalChildren.Count + Columns - 1) / Columns];
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            child.Measure(new Size(width, double.PositiveInfinity));
            _heights[i / Columns] = Math.Max(_heights[i / Columns], child.DesiredSize.Height);
        }
        return new Size(available, _heights.Sum() + Gap * Math.Max(0, _heights.Length - 1));
    }
    protected override Size ArrangeOverride(Size size)
    {
        double width = Math.Max(0, (size.Width - Gap * (Columns - 1)) / Columns);
        double y = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int row = i / Columns;
            // Children beyond the rows recorded at measure time are not arranged.
            if (row >= _heights.Length) break;
            // Each new row starts below the previous row's height plus one gap.
            if (i > 0 && i % Columns == 0) y += _heights[row - 1] + Gap;
            InternalChildren[i].Arrange(new Rect(i % Columns * (width + Gap), y, width, _heights[row]));
        }
        return size;
    }
}
