using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    /// <summary>
    /// cartRowOffsets has one more entry than there are rows, so the last entry is the total row
    /// height. The bottom inset is added only when there is at least one row.
    /// </summary>
    private double CartContentHeight =>
        cartRowOffsets[^1] + (cartViewportLines.Count == 0 ? 0 : CartBottomInset);

    /// <summary>
    /// Modifier rows are shorter than item rows, and an age-authorized line gets an extra band. The
    /// minimums hold when factor is small. For example, factor 1.5 gives max(48, 60) + max(20, 27)
    /// = 87.
    /// </summary>
    private double CartRowHeight(DetailLine line) =>
        (line.ModifierParentId != Guid.Empty ? Math.Max(24, 22 * factor) : Math.Max(48, 40 * factor)) +
        (line.AgeAuthorizedAt.HasValue ? Math.Max(20, 18 * factor) : 0);

    private IReadOnlyList<DetailLine> CartDisplayLines
    {
        get
        {
            // Regrouping happens only when the lines instance is replaced. Changing the same list
            // in place keeps the cached order.
            if (!ReferenceEquals(cartOrderSource, lines))
            {
                cartOrderSource = lines;
                cartDisplayLines = CartDisplayOrder.Group(lines, cartTrackCatalogs);
            }
            return cartDisplayLines;
        }
    }

	private void RebuildRows()
	{
        PrepareCartTracks();
			cartModifierTree = CartModifierTree.Build(CartDisplayLines);
			highlightedCartLines = PosModifierSelectionGroup.Highlight(lines, selectedLine);
			RefreshCartModifierEditButton();
			RefreshCartQuickActions();
        QueueSaleState();
        if (cartTable == null) return;
			cartViewportLines = CartDisplayLines;
			// Offsets are prefix sums of row heights. For example, heights 48 and 24 give [0, 48,
			// 72].
			cartRowOffsets = new double[cartViewportLines.Count + 1];
			cartLineIndexes.Clear();
			for (var index = 0; index < cartViewportLines.Count; index++)
			{
				cartLineIndexes[cartViewportLines[index].Noline] = index;
				cartRowOffsets[index + 1] = cartRowOffsets[index] + CartRowHeight(cartViewportLines[index]);
			}
			RealizeCartRows(cartScroll?.ScrollY ?? 0);
	}

    private void QueueCartViewport(ScrollView source)
    {
        // Only one viewport refresh is queued per scroll view at a time. Further scroll events are
        // coalesced into it.
        if (!ReferenceEquals(source, cartScroll) ||
            ReferenceEquals(queuedCartViewport, source)) return;
        queuedCartViewport = source;
        var table = cartTable;
        Dispatcher.Dispatch(() =>
        {
            // The flag is cleared before the checks, so a later scroll can queue again even if
            // this run bails out.
            if (ReferenceEquals(queuedCartViewport, source)) queuedCartViewport = null;
            if (!active || !ReferenceEquals(source, cartScroll) ||
                !ReferenceEquals(table, cartTable)) return;
            // Open swipe actions are closed because their rows may be removed or reused.
            foreach (var row in swipeRows.Values) row.Close();
            RealizeCartRows(source.ScrollY);
        });
    }

	private int CartIndexAt(double offset)
	{
		// A miss returns the complement of the insertion point, so ~index - 1 is the row
		// containing the offset. With offsets [0, 48, 72] and offset 50, ~index is 2, so the row
		// is 1.
		var index = Array.BinarySearch(cartRowOffsets, offset);
		return Math.Clamp(index >= 0 ? index : ~index - 1, 0,
			Math.Max(0, cartViewportLines.Count - 1));
	}

	private void RealizeCartRows(double offset)
	{
		var table = cartTable;
		if (table == null || cartBeforeSpace == null || cartAfterSpace == null) return;
		var lines = cartViewportLines;
		var height = cartScroll?.Height > 0 ? cartScroll.Height : 600.0;
		offset = Math.Clamp(offset, 0, Math.Max(0, CartContentHeight - height));
		// Four rows above the viewport and about four below stay mounted, so small scrolls do not
		// expose blank space.
		var first = lines.Count == 0 ? 0 : Math.Max(0, CartIndexAt(offset) - 4);
		var last = lines.Count == 0 ? 0 : Math.Min(lines.Count, CartIndexAt(offset + height) + 5);
		var needed = new HashSet<int>();
		for (var index = first; index < last; index++) needed.Add(lines[index].Noline);
		foreach (var noline in swipeRows.Keys.ToArray())
		{
			// A mounted row is kept only while it is still needed at the same index for the same
			// line with the same age state. Otherwise it is dropped, because its number cell and
			// height depend on those values.
			if (needed.Contains(noline) &&
				cartLineIndexes.TryGetValue(noline, out var current) &&
				mountedCartIndexes[noline] == current &&
				displayed[noline].LineId == lines[current].LineId &&
				displayed[noline].AgeAuthorizedAt == lines[current].AgeAuthorizedAt) continue;
			var stale = swipeRows[noline];
			stale.Close();
			table.Remove(stale);
			swipeRows.Remove(noline);
			displayed.Remove(noline);
			mountedCartIndexes.Remove(noline);
		}
		if (cartEmptyMessage != null)
		{
			table.Remove(cartEmptyMessage);
			cartEmptyMessage = null;
		}
		// The spacers stand in for the unmounted rows, so the scroll extent always equals the full
		// content height.
		cartBeforeSpace.HeightRequest = cartRowOffsets[first];
		cartAfterSpace.HeightRequest = CartContentHeight - cartRowOffsets[last];
		for (var index = first; index < last; index++)
		{
			var item = lines[index];
			if (!swipeRows.TryGetValue(item.Noline, out var row))
			{
				row = CreateCartRow(item, index);
				swipeRows[item.Noline] = row;
				mountedCartIndexes[item.Noline] = index;
				// Child 0 is the leading spacer, so rows start at position 1. The "Children.Count
				// - 2" checks below rely on this.
				table.Insert(index - first + 1, row);
			}
			else if (displayed[item.Noline] != item)
			{
				row.UpdateCells(CartCells(item, index),
					PosTheme.C(item.Borrador == 1 ? appearance.Muted : appearance.Text),
					item.Borrador == 1);
			}
			displayed[item.Noline] = item;
			if (cartModifierTree.TryGetValue(item.Noline, out var tree))
				row.SetModifierTree(tree, factor);
			row.SetSelected(highlightedCartLines.Contains(item.Noline),
				selectedLine == item.Noline);
		}
		if (lines.Count == 0)
		{
			cartEmptyMessage = L("Scan an item code or choose a product.", 13, appearance.Muted, false);
			table.Insert(1, cartEmptyMessage);
		}
	}

	private string[] CartCells(DetailLine item, int displayIndex)
	{
		// In dual-price mode the code column is blank and the last price comes from the credit
		// quote line with the same LineId. First throws if that quote has no such line.
		return [(displayIndex + 1).ToString(CultureInfo.InvariantCulture),
			CartModifierTree.DisplayDescription(item),
			DualActive ? "" : item.Barcode,
			item.Fs == 1 ? "F" : "",
			item.Deli == 1 ? $"{N(item.Cant, "0.00")} lb" : "",
			DepartmentCash.IsMovement(item) || item.DepartmentCoupon ? "—" : N(item.Cant, "0.####"),
			CartAmount(item, DualActive ? item.Priceext : item.Price),
			CartAmount(item, DualActive ? CurrentDualQuote.CreditLines.First(x => x.LineId == item.LineId).Priceext : item.Priceext),
			item.Taxable == 0 ? "F" : "T"];
	}

	/// <summary>Modifier rows with a zero amount show an empty cell;
	/// all other amounts are formatted normally.</summary>
	private static string CartAmount(DetailLine item, decimal amount) =>
		item.ModifierParentId != Guid.Empty && amount == 0 ? "" : N(amount, "0.00");

	/// <summary>Reads the WinUI scroll position only when its viewport and
	/// extent match the laid-out cart; otherwise reports failure.</summary>
	private bool TryReadCartScrollPosition(ScrollView scroll, VerticalStackLayout table,
		out CartScrollPosition position)
	{
		position = default;
		// A 1-pixel tolerance absorbs layout rounding. A table still shorter than the content
		// means layout has not caught up.
		if (scroll.Height <= 0 || table.Height < CartContentHeight - 1) return false;
#if WINDOWS
		if (scroll.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ScrollViewer viewer ||
			viewer.ViewportHeight <= 0 ||
			Math.Abs(viewer.ViewportHeight - scroll.Height) > 1 ||
			viewer.ExtentHeight < CartContentHeight - 1 ||
			Math.Abs(viewer.ScrollableHeight -
				Math.Max(0, CartContentHeight - viewer.ViewportHeight)) > 1) return false;
		position = new CartScrollPosition(viewer.ViewportHeight, viewer.ExtentHeight,
			viewer.ScrollableHeight, viewer.VerticalOffset);
#endif
		return true;
	}

	private static Task RequestCartOffset(ScrollView scroll, double target)
	{
#if WINDOWS
		if (scroll.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ScrollViewer viewer)
		{
			// The target is clamped to the native scroll range, and the jump is made without
			// animation.
			viewer.ChangeView(null, Math.Clamp(target, 0, viewer.ScrollableHeight),
				null, disableAnimation: true);
		}
#endif
		return Task.CompletedTask;
	}

	private static bool SameCartScrollSize(CartScrollPosition first,
		CartScrollPosition second) =>
		Math.Abs(first.Height - second.Height) <= .5 &&
		Math.Abs(first.Extent - second.Extent) <= .5 &&
		Math.Abs(first.Maximum - second.Maximum) <= .5;

		private void ScrollToSelected(bool highlightAcceptedItem = false)
	{
			QueueSaleState();
			if (saleWebPainted) return;
		// Incrementing the counter makes any older pending scroll loop stop at its next check.
		var request = ++cartScrollRequest;
		if (cartScroll is not { } scroll) return;
		if (cartTable is not { } table || selectedLine is not { } id ||
			!cartLineIndexes.TryGetValue(id, out _)) return;
		var lineId = cartViewportLines[cartLineIndexes[id]].LineId;
		var saleId = session?.Current.Header.SaleId;
		Dispatcher.Dispatch(async () =>
		{
			// Up to 8 tries (35 ms, then 50 ms each, about 385 ms in total) give layout time to
			// settle before scrolling.
			for (var attempt = 0; attempt < 8; attempt++)
			{
				await Task.Delay(attempt == 0 ? 35 : 50);
				if (!active ||
					request != cartScrollRequest ||
					!ReferenceEquals(cartScroll, scroll) ||
					!ReferenceEquals(cartTable, table) ||
					session?.Current.Header.SaleId != saleId ||
					!cartLineIndexes.TryGetValue(id, out var target) ||
					(target < mountedCartIndexes.GetValueOrDefault(id, target + 1) ||
						target >= mountedCartIndexes.GetValueOrDefault(id, -1) + table.Children.Count - 2) &&
					table.Height < CartContentHeight - 1)
				{
					RealizeCartRows(scroll.ScrollY);
					continue;
				}
				if (Math.Abs(table.Height - CartContentHeight) > 1 ||
					!(target >= mountedCartIndexes.GetValueOrDefault(id, target + 1) &&
					 target < mountedCartIndexes.GetValueOrDefault(id, 0) + table.Children.Count - 2))
				{
					RealizeCartRows(scroll.ScrollY);
					continue;
				}
				var viewport = scroll.Height > 0 ? scroll.Height : 600.0;
				var maximum = Math.Max(0, CartContentHeight - viewport);
				// This centers the row in the viewport. For example, offset 480, height 48 and
				// viewport 600 give 480 + 24 - 300 = 204, clamped to the scroll range.
				var centered = Math.Clamp(cartRowOffsets[target] + CartRowHeight(cartViewportLines[target]) / 2 - viewport / 2,
					0, maximum);
				var accepted = highlightAcceptedItem;
				// An acceptance pulse is also shown when the target sits between two mounted rows
				// that share its LineId but differ in age authorization.
				if (!accepted && target + 1 < cartViewportLines.Count)
				{
					var i = target;
					accepted = i > 0 &&
						cartViewportLines[i - 1].LineId == lineId &&
						cartViewportLines[i - 1].AgeAuthorizedAt != cartViewportLines[i].AgeAuthorizedAt &&
						cartLineIndexes.TryGetValue(cartViewportLines[i - 1].Noline, out var age) &&
						age >= mountedCartIndexes.GetValueOrDefault(cartViewportLines[i - 1].Noline, age + 1) &&
						age < mountedCartIndexes.GetValueOrDefault(cartViewportLines[i - 1].Noline, -1) + table.Children.Count - 2 &&
						cartViewportLines[i + 1].LineId == lineId &&
						cartViewportLines[i + 1].AgeAuthorizedAt != cartViewportLines[i].AgeAuthorizedAt &&
						cartLineIndexes.TryGetValue(cartViewportLines[i + 1].Noline, out var receipt) &&
						receipt >= mountedCartIndexes.GetValueOrDefault(cartViewportLines[i + 1].Noline, receipt + 1) &&
						receipt < mountedCartIndexes.GetValueOrDefault(cartViewportLines[i + 1].Noline, -1) + table.Children.Count - 2;
				}
				if (accepted)
				{
					var acceptedRows = cartViewportLines.Where(line => cartAdditionIdentities.Contains(line.LineId.ToString()) && line.Borrador != 1).ToArray();
					for (var row = 0; row < acceptedRows.Length; row++)
						if (swipeRows.TryGetValue(acceptedRows[row].Noline, out var acceptedRow))
							acceptedRow.HighlightAcceptedItem(row == 0, row == acceptedRows.Length - 1);
				}
				if (Math.Abs(scroll.ScrollY - centered) > 2)
				{
					await RequestCartOffset(scroll, centered);
					// The waits let the jump and the pulse finish before the loop ends.
					await Task.Delay(!SalePreparationText.Animate ? 90 : 390);
				}
				await Task.Delay(!SalePreparationText.Animate ? 120 : 300);
				return;
			}
		});
	}

	private void RestoreCartViewport(double offset)
	{
		if (cartScroll is not { } scroll) return;
		if (cartTable is not { } table) return;
		// This shares the counter with ScrollToSelected, so a restore and a selection scroll
		// cancel each other's older loops.
		var request = ++cartScrollRequest;
		Dispatcher.Dispatch(async () =>
		{
			for (var attempt = 0; attempt < 8; attempt++)
			{
				await Task.Delay(attempt == 0 ? 35 : 50);
				if (!active || request != cartScrollRequest ||
					!ReferenceEquals(cartScroll, scroll) ||
					!ReferenceEquals(cartTable, table)) return;
				if (Math.Abs(table.Height - CartContentHeight) > 1)
					RealizeCartRows(scroll.ScrollY);
				if (Math.Abs(scroll.ScrollY - offset) > 2)
				{
					await RequestCartOffset(scroll, offset);
				}
				var viewport = scroll.Height > 0 ? scroll.Height : 600.0;
				var maximum = Math.Max(0, CartContentHeight - viewport);
				// Stop once the position is within 2 pixels of the offset, clamped to what the
				// content allows.
				if (Math.Abs(scroll.ScrollY - Math.Clamp(offset, 0, maximum)) <= 2)
					return;
			}
		});
	}
}
