/*
 * Provides WPF multi-binding converters that turn cart detail lines into displayed values, plus
 * nested records and a kiosk category handler for the main window. Both converters read the owning
 * window's current state (dual flag, quote source, cart, credit dictionaries) at each conversion,
 * so their output depends on that state when the binding re-evaluates. Conversion is one-way:
 * ConvertBack returns Binding.DoNothing for every target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using OblaRo.Core;

namespace OblaRo.Wpf
{
    internal sealed partial class MainWindow : Window
    {
        private sealed partial record DeviceHealthReading
        {
        }

        private sealed record SavedSupportRecording(string CaseId, string CaptureId, long ExpiresAt);

        private sealed record TipRow(
            SavedTipAuthorization Source,
            string Invoice,
            string Account,
            string Reference,
            string Purchase,
            string Tip,
            string Total,
            string Status);

        private sealed class CartRegularDetailProjection : IMultiValueConverter
        {
            private readonly MainWindow _owner;

            public CartRegularDetailProjection(MainWindow owner)
            {
                _owner = owner;
            }

            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var line = values[0] as DetailLine;
                // Yields null unless a line exists, dual mode is on, the quote source is the
                // current cart, and the second bound value is that same quote source.
                if (line is null
                    || !_owner.DualActive
                    || !ReferenceEquals(_owner._quoteSource, _owner._cart.Current)
                    || values.Length < 2
                    || !ReferenceEquals(values[1], _owner._quoteSource))
                {
                    return null;
                }

                // A LineId with no credit entry yields null.
                return ((IReadOnlyDictionary<Guid, DetailLine>)_owner._creditDetailLines).GetValueOrDefault(line.LineId);
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
                => targetTypes.Select(_ => Binding.DoNothing).ToArray();
        }

        private sealed class CartAmountProjection : IMultiValueConverter
        {
            private readonly MainWindow _owner;
            private readonly int _column;

            public CartAmountProjection(MainWindow owner, int column)
            {
                _owner = owner;
                _column = column;
            }

            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var line = values[0] as DetailLine;
                if (line is null)
                    return "";

                // Column 6 shows Priceext in dual mode, otherwise Price; other columns show the
                // credit line total in dual mode, falling back to Priceext when the id has no
                // entry.
                decimal amount = _column == 6
                    ? (_owner.DualActive ? line.Priceext : line.Price)
                    : (_owner.DualActive
                        ? ((IReadOnlyDictionary<Guid, decimal>)_owner._creditLineTotals).GetValueOrDefault(line.LineId, line.Priceext)
                        : line.Priceext);

                // A modifier line (non-empty parent id) with a zero amount renders blank instead
                // of a zero money string.
                if (line.ModifierParentId != Guid.Empty && amount == 0m)
                    return "";

                return Ui.Money(amount);
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
                => targetTypes.Select(_ => Binding.DoNothing).ToArray();
        }

        private async Task KioskGestureAsync(KioskCategoryItem category)
        {
            if (category is null)
            {
                _kioskSelectedMenu = null;
                return;
            }

            // A negative category id selects the menu with the negated id, e.g. -3 selects menu 3;
            // zero or positive ids clear the selection, and SingleOrDefault throws if two menus
            // share the id.
            _kioskSelectedMenu = category.Id < 0
                ? _original?.Installation.Menu?.SingleOrDefault(x => x.Id == -category.Id) : null;
            await Task.CompletedTask;
        }
    }
}
