/*
 * Supplies value converters that turn cart detail lines into grid cell text, plus small record
 * types that carry choices and view state for the main window. CartCellConverter is built with one
 * column index and picks which field of a DetailLine to render for that column. Modifier lines,
 * those with a parent id, blank out several columns. Each ConvertBack shown returns
 * Binding.DoNothing, so edits in the grid are never written back to the source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.IO.Compression;
using System.IO.Ports;
using System.Printing;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Sync;
using OblaRo.Storage;
using OblaRo.Connection;
using OblaRo.Kitchen;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window {
    private sealed partial class CartRemovedDecorationConverter : IValueConverter {
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }

    /// <summary>
    /// Turns a zero-based index into a one-based row number, so 0 becomes "1"; any value that is
    /// not an int gives an empty string.
    /// </summary>
    private sealed class CartOrdinalConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int index ? (index + 1).ToString(CultureInfo.InvariantCulture) : "";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }

    private sealed class CartCellConverter : IValueConverter {
        private readonly int _column;

        /// <summary>
        /// The column index is fixed for the life of the converter; values outside 0 to 8 render as
        /// empty text.
        /// </summary>
        public CartCellConverter(int column) {
            _column = column;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is not DetailLine line)
                return "";
            // Modifiers hide their quantity and taxable flag, and show unit and extended price
            // only when nonzero.
            bool isModifier = line.ModifierParentId != Guid.Empty;
            // Column 4 shows a weight only when Deli is exactly 1, while column 5 adds the LB
            // suffix for any nonzero Deli. For example, a non-modifier with Cant 1.5 and Deli 1
            // gives "1.5LB" in column 5, since the format keeps up to four decimals. Movement and
            // coupon lines show a dash there instead of a quantity.
            return _column switch {
                0 => line.Noline.ToString(CultureInfo.InvariantCulture),
                1 => CartModifierTree.DisplayDescription(line),
                2 => line.Barcode,
                3 => line.Fs == 1 ? "F" : "",
                4 => line.Deli == 1 ? Ui.Money(line.Cant) + " lb" : "",
                5 => isModifier
                    ? ""
                    : DepartmentCash.IsMovement(line) || line.DepartmentCoupon
                        ? "—"
                        : line.Cant.ToString("0.####", CultureInfo.InvariantCulture) + (line.Deli != 0 ? "LB" : ""),
                6 => isModifier && line.Price == decimal.Zero ? "" : Ui.Money(line.Price),
                7 => isModifier && line.Priceext == decimal.Zero ? "" : Ui.Money(line.Priceext),
                8 => isModifier ? "" : line.Taxable == 0 ? "F" : "T",
                _ => ""
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }

    sealed record LoyaltyChoice(PracticeLoyaltySearch Search, LoyaltyMember Member);
    sealed record Option(int Number, string Caption, string Action, string Icon);
    sealed record OriginalOrderChoice(LegacyNamedOrderSummary Order, bool NewOrder, bool Cancelled);
    sealed record WeightChoice(decimal Weight, decimal Price);
    sealed record ProductPageView(string Key, PosGrid View,
        List<(PreviewProduct Product, Image Image)> Images,
        List<(PosGrid View, Border Border, Border Hovered)> Tiles);
    /// <summary>
    /// ToString returns Label, so a list control that displays items by ToString shows the label,
    /// not the stored Value.
    /// </summary>
    sealed record DeviceSettingChoice(string Value, string Label) {
        public override string ToString() => Label;
    }
    sealed partial record DeviceHealthReading(StationHealth? Displayed, bool? Configured,
        string State, string SafeDetail, string EvidenceKind, long ObservedAt, bool Fresh);
}
