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
        // A negative row gap means "same as the column gap".
        DesignRowGap = rowGap < 0 ? gap : rowGap;

        var converter = new GridLengthConverter();
        foreach (var height in rows.Split(','))
        {
            // Gap tracks sit between content tracks, so content lives at even indexes and gaps at
            // odd ones; "Auto,*,40" yields five rows.
            if (RowDefinitions.Count > 0)
            {
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(DesignRowGap) });
            }

            RowDefinitions.Add(new RowDefinition { Height = (GridLength)converter.ConvertFromInvariantString(height)! });
        }

        foreach (var width in columns.Split(','))
        {
            if (ColumnDefinitions.Count > 0)
            {
                // Columns use the raw gap, which is always non-negative only if the caller passes
                // it so.
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            }

            ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)converter.ConvertFromInvariantString(width)! });
        }
    }

    internal void SetSpacing(double columns, double rows)
    {
        // Odd indexes are always gap tracks because of the layout built in the constructor.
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
    /// The logical index is doubled to skip gap tracks; column 2 is definition 4.
    /// </summary>
    internal void SetColumn(int index, GridLength width) => ColumnDefinitions[index * 2].Width = width;

    internal void SetRow(int index, GridLength height) => RowDefinitions[index * 2].Height = height;

    /// <summary>Places a child in a content cell, as Ui.Put does for this grid.</summary>
    internal void Put(UIElement control, int row = 0, int column = 0, int rowSpan = 1, int columnSpan = 1)
        => Ui.Put(this, control, row, column, rowSpan, columnSpan);
}
