/*
 * A Grid that interleaves content tracks with fixed-size gap tracks. Content sits at even
 * definition indices and gaps at odd ones. The constructor builds that layout from comma-separated
 * sizes. SetSpacing, SetRow, SetColumn and the Rows and Columns properties all depend on it, so
 * definitions added any other way would shift the content indices.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed class PosGrid : Grid
{
    internal double DesignColumnGap { get; }

    internal double DesignRowGap { get; }

    internal PosGrid(string rows, string columns, double gap, double rowGap)
    {
        DesignColumnGap = gap;
        // A negative row gap means "reuse the column gap". For example, gap 8 with rowGap -1 gives
        // 8 between rows too.
        DesignRowGap = rowGap < 0 ? gap : rowGap;

        var converter = new GridLengthConverter();
        foreach (var height in rows.Split(','))
        {
            // A gap goes before every entry except the first. For example, "Auto,*,40" becomes
            // five definitions: Auto, gap, *, gap, 40.
            if (RowDefinitions.Count > 0)
            {
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(DesignRowGap) });
            }

            // Each entry is parsed with invariant culture, so forms such as "Auto", "*", "2*" or
            // "40" read the same under any locale.
            RowDefinitions.Add(new RowDefinition { Height = (GridLength)converter.ConvertFromInvariantString(height)! });
        }

        foreach (var width in columns.Split(','))
        {
            if (ColumnDefinitions.Count > 0)
            {
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            }

            ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)converter.ConvertFromInvariantString(width)! });
        }
    }

    internal void SetSpacing(double columns, double rows)
    {
        // Starting at 1 and stepping by 2 touches only the gap tracks and never a content track.
        for (var index = 1; index < ColumnDefinitions.Count; index += 2)
        {
            ColumnDefinitions[index].Width = new GridLength(columns);
        }

        for (var index = 1; index < RowDefinitions.Count; index += 2)
        {
            RowDefinitions[index].Height = new GridLength(rows);
        }
    }

    /// <summary>
    /// Content index n lives at definition 2n. For example, content column 2 is definition 4, after
    /// two columns and two gaps.
    /// </summary>
    internal void SetColumn(int index, GridLength width) => ColumnDefinitions[index * 2].Width = width;

    internal void SetRow(int index, GridLength height) => RowDefinitions[index * 2].Height = height;

    /// <summary>
    /// The number of content rows. Setting it rebuilds the rows with the first row's height and the
    /// current gap between them.
    /// </summary>
    internal int Rows
    {
        // Counts content tracks only: five definitions give 3, one gives 1, none gives 0.
        get => (RowDefinitions.Count + 1) / 2;
        set
        {
            // Every rebuilt row takes the first row's height, so different heights set earlier
            // through SetRow are lost. An empty grid falls back to Auto.
            var height = RowDefinitions.Count > 0 ? RowDefinitions[0].Height : GridLength.Auto;
            // The gap is read from the existing gap track, so a spacing set by SetSpacing survives
            // the rebuild.
            var gap = RowDefinitions.Count > 1 ? RowDefinitions[1].Height : new GridLength(DesignRowGap);
            RowDefinitions.Clear();
            // A value of zero or less leaves the grid with no row definitions at all.
            for (var index = 0; index < value; index++)
            {
                if (index > 0) RowDefinitions.Add(new RowDefinition { Height = gap });
                RowDefinitions.Add(new RowDefinition { Height = height });
            }
        }
    }

    /// <summary>
    /// The number of content columns. Setting it rebuilds the columns with the first column's width
    /// and the current gap between them.
    /// </summary>
    internal int Columns
    {
        get => (ColumnDefinitions.Count + 1) / 2;
        set
        {
            // An empty grid falls back to one star width, so rebuilt columns share the width
            // evenly.
            var width = ColumnDefinitions.Count > 0 ? ColumnDefinitions[0].Width : new GridLength(1, GridUnitType.Star);
            var gap = ColumnDefinitions.Count > 1 ? ColumnDefinitions[1].Width : new GridLength(DesignColumnGap);
            ColumnDefinitions.Clear();
            for (var index = 0; index < value; index++)
            {
                if (index > 0) ColumnDefinitions.Add(new ColumnDefinition { Width = gap });
                ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            }
        }
    }

    /// <summary>Places a child in a content cell, as Ui.Put does for this grid.</summary>
    internal void Put(UIElement control, int row = 0, int column = 0, int rowSpan = 1, int columnSpan = 1)
        => Ui.Put(this, control, row, column, rowSpan, columnSpan);
}
