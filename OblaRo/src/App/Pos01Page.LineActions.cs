/*
 * Handles the line-level actions of the POS page: product search, repeating an item, choosing a
 * customer, voiding lines, manager authorization, strict number parsing, the totals refresh, and
 * the gate that decides whether items may change. Most actions check the shared editing, loading
 * and pendingWrites flags, then CanEditItems, then Authorize. Only after those pass do they hand a
 * cart callback to Write. Dialog steps set editing and clear it in finally blocks together with
 * FocusCode, so a cancelled or failed dialog still unlocks input. UpdateTotals derives every label
 * and checkout notice from the session's current header and the lines list.
 */
using System.IO;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
	/// <summary>
	/// With a catalog this delegates to SearchCatalog; otherwise it lists the sample TrialProduct
	/// set, filtered by a typed query when group is null or by exact Group match otherwise.
	/// </summary>
	async Task Search(string? group = null)
	{
		if (catalog is not null) { await SearchCatalog(group); return; }
		if (editing || session is null) return;
		editing = true;
		TrialProduct? selected = null;
		try
		{
			IEnumerable<TrialProduct> products = TrialProduct.All;
			if (group is null)
			{
				var query = await DisplayPromptAsync("Search sample products", "Enter a name or barcode. Leave blank to see all.",
					"Search", "Cancel");
				// Cancel yields null and returns here; the finally block still clears editing and
				// refocuses.
				if (query is null) return;
				// A blank query matches every product because Contains of an empty string is true;
				// names compare ignoring case, barcodes ordinally.
				products = products.Where(x => x.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) || x.Barcode.Contains(query.Trim()));
			}
			else products = products.Where(x => x.Group == group);
			var matches = products.ToArray();
			if (matches.Length == 0) { Status("No sample products found.", false); return; }
			var labels = matches.Select(x => $"{x.Name}   ${N(x.Price)}   [{x.Barcode}]").ToArray();
			var chosen = await DisplayActionSheetAsync(group ?? "Sample products", "Cancel", null, labels);
			// The chosen label is mapped back to its product by position; Cancel gives -1 and
			// selects nothing, and if two labels are identical the first is taken.
			var index = Array.IndexOf(labels, chosen);
			if (index >= 0) selected = matches[index];
		}
		finally { editing = false; FocusCode(); }
		// AddProduct runs after the finally block, so editing is already false and AddProduct's
		// own guards are not blocked.
		if (selected is not null) await AddProduct(selected);
	}

	async Task Repeat()
	{
		if (editing || loading || pendingWrites != 0) return;
		if (!CanEditItems()) return;
		var current = lines.FirstOrDefault(x => x.Noline == selectedLine && x.Borrador == 0 && x.Deal == 0);
		if (current is null) { SelectHint(); return; }
		// With no session, the null-conditional EwicSale comparison is null != 0, which is true,
		// so Repeat is refused as well.
		if (current.Deli != 0 || DepartmentCash.IsMovement(current) || current.DepartmentCoupon || session?.Current.Header.EwicSale != 0)
		{ Status("This line does not allow Repeat Items.", false); return; }
		if (!await Authorize(PosOperation.RepeatItem)) return;
		// Repeat re-enters the line's barcode through AddCode, so the copy goes through the same
		// lookup and pricing as a fresh scan.
		await AddCode(current.Barcode);
	}

	private async Task SelectCustomer()
	{
		if (editing || loading || pendingWrites != 0 || session is null || !CanEditItems()) return;
		// Customer lookup needs the catalog to implement IPosCustomerCatalog; the trial mode has
		// no catalog and is refused here.
		if (catalog is not IPosCustomerCatalog customers) { StatusError("Customer lookup is unavailable."); return; }
		editing = true;
		PosCustomer? chosen;
		try
		{
			var page = new PosLookupDialog<PosCustomer>("Choose Customer", "Customer name starts with…",
				async (query, cancellation) => (await customers.FindCustomersAsync(query, cancellation)).Select(x =>
					new LookupItem<PosCustomer>(x, x.Name, $"#{x.Id}  ·  {x.Address}  ·  Discount {N(x.DiscountPercent, "0.##")}%")).ToArray(),
				"Enter a name and press Search.", "Choose", "green", 64, false, false);
			await ShowDialogAsync(page);
			chosen = await page.Answer;
		}
		finally { editing = false; FocusCode(); }
		if (chosen is null) return;
		// The selected line's LineId goes along with the customer, or null when no line matches
		// selectedLine.
		var selected = lines.FirstOrDefault(x => x.Noline == selectedLine)?.LineId;
		await Write(cart => cart.SelectCustomerAsync(chosen, selected), false);
	}

	private async Task RequestVoid()
	{
		if (editing || loading || pendingWrites != 0 || !CanEditItems()) return;
		// A null posInstallation also takes this branch, so voiding falls back to the selected
		// line.
		if (posInstallation?.VoidByScanner != true)
		{
			// RemoveLine is fire-and-forget, so RequestVoid returns before that void completes.
			if (selectedLine is int id) RemoveLine(id);
			else SelectHint();
			return;
		}
		if (!lines.Any(x => x.Borrador == 0)) { Status("There are no active items to void.", false); return; }
		if (!await Authorize(PosOperation.Void)) return;
		editing = true;
		DetailLine? chosen;
		try
		{
			// Matches are computed synchronously from the current lines using the installation's
			// barcode settings, so no catalog call is made while scanning.
			var page = new PosLookupDialog<DetailLine>("Scan item to void", "Barcode of an item in this sale", (query, _) => Task.FromResult<IReadOnlyList<LookupItem<DetailLine>>>(
				PosVoidScan.Matches(lines, query, posInstallation.Barcodes).Select(x => new LookupItem<DetailLine>(x, $"{x.Noline}. {x.Descrip}",
					$"Qty {N(x.Cant, "0.####")} · Price {N(x.Price)} · Total {N(x.Priceext)}")).ToArray()), "Scan the barcode, then select the exact sale line to void.", "Void selected line", "red", 17, false, true);
			await ShowDialogAsync(page);
			chosen = await page.Answer;
		}
		finally { editing = false; FocusCode(); }
		if (chosen is null) return;
		// The EBT Food check runs after the line is picked, because only then is its LineId known.
		if (session is not null && EbtFoodPayments.Covered(session.Current, chosen.LineId) > 0)
		{ Status("This item is covered by an EBT Food payment. Reverse that payment before voiding it.", false); return; }
		// The entry buffer is cleared so leftover typed or scanned text is not applied after the
		// void.
		buffer = "";
		UpdateInput();
		SelectLine(chosen.Noline);
		await Write(cart => cart.VoidAsync(chosen.LineId), false);
	}
	/// <summary>
	/// An async void wrapper for synchronous callers; they cannot await it or observe its failure.
	/// </summary>
	async void RemoveLine(int id) => await RemoveLineAsync(id);

	async Task RemoveLineAsync(int id)
	{
		if (editing || loading || pendingWrites != 0 || !CanEditItems()) return;
		var line = lines.FirstOrDefault(x => x.Noline == id);
		if (line is null) return;
		// Only ordinary lines are voidable here: Borrador and Deal must be 0 and Nosaver exactly
		// 1.
		if (line.Borrador != 0 || line.Deal != 0 || line.Nosaver != 1)
		{ Status("This line cannot be voided.", false); return; }
		if (session is not null && EbtFoodPayments.Covered(session.Current, line.LineId) > 0)
		{ Status("This item is covered by an EBT Food payment. Reverse that payment before voiding it.", false); return; }
		// Authorization comes after the cheap refusals, so a manager is never prompted for a void
		// that would be rejected anyway.
		if (!await Authorize(PosOperation.Void)) return;
		buffer = "";
		UpdateInput();
		await Write(cart => cart.VoidAsync(line.LineId), false);
	}
	/// <summary>
	/// Returns whether the operation may proceed. Without a catalog everything is allowed; a
	/// catalog without IPosOperationAccess denies everything.
	/// </summary>
	private async Task<bool> Authorize(PosOperation operation)
	{
		if (catalog is null) return true;
		if (catalog is not IPosOperationAccess access) { StatusError("Operation authorization is unavailable."); return false; }
		// The previous editing value is restored rather than cleared, so a caller that already
		// holds the lock keeps it after approval.
		var wasEditing = editing;
		editing = true;
		try
		{
			// When the cashier's occupation needs no code, approval is immediate and no dialog is
			// shown.
			if (!await access.RequiresCodeAsync(operation, cashier.Occupation)) return true;
			// Any operation not listed falls through to the "Change quantity" caption.
			var label = operation switch { PosOperation.Void => "Void item", PosOperation.Price => "Change price", PosOperation.CancelSale => "Clear draft sale", PosOperation.DiscountItem => "Discount item", PosOperation.DiscountSale => "Discount sale", PosOperation.RefundItem => "Refund Item Cash", PosOperation.SuspendRecall => "Suspend / Recall sale", PosOperation.Coupon => "Coupon off", PosOperation.CreateLoyalty => "Create or edit loyalty member", PosOperation.FindLoyalty => "Find loyalty member", PosOperation.OpenDrawer => "Open drawer", PosOperation.Search => "Search products", PosOperation.PaidOut => "Paid Out", PosOperation.ScannerScale => "Scanner / scale", PosOperation.CreateItems => "Create Items", PosOperation.EmployeeClock => "Clock In / Clock Out", PosOperation.JalreraManager => "PINPAD Manager", PosOperation.EwicBalance => "eWIC Balance", PosOperation.EbtFoodBalance => "EBT Food Balance", PosOperation.EbtCashBalance => "EBT Cash Balance", PosOperation.AplDownload => "APL Download", PosOperation.EwicVoid => "eWIC Reversal", PosOperation.RemoveSaleTax => "Remove sale tax", PosOperation.ReturnSale => "Return sale", PosOperation.RepeatItem => "Repeat item", PosOperation.Description => "Change description", PosOperation.ReprintTicket => "View tickets", PosOperation.RegisterReport => "Register report", PosOperation.CashOut => "Cash out", PosOperation.PayAccount => "Pay account", PosOperation.OpeningCash => "Starting cash amount", _ => "Change quantity" };
			// Fingerprint entry is offered only when the catalog also implements
			// IFingerprintAccess; otherwise null is passed.
			var page = new ManagerApprovalPage(label, (entered, cancellation) => access.AuthorizeAsync(operation, entered, cancellation), fingerprints: catalog as IFingerprintAccess);
			await ShowAuthorizationDialogAsync(page);
			return await page.Answer;
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException)
		{
			await ShowAuthorizationDialogAsync(new PosChoiceDialog("Authorization unavailable", UserFacingMessages.Text(ex.Message), ["OK"], "OK"));
			return false;
		}
		finally
		{
			editing = wasEditing;
			FocusCode();
		}
	}

	// Strict POS number entry: allow .50, at most `scale` decimal digits, and bound both low and
	// high. This avoids parsing +/- characters and exponent-like text.
	private static bool Parse(string input, int scale, decimal min, decimal max, out decimal value)
	{
		// A comma is read as the decimal point, so "1,5" parses as 1.5 and "1,000" as 1.
		var normalized = input.Trim().Replace(',', '.');
		// AllowDecimalPoint alone rejects signs, thousands separators, exponents and inner spaces.
		// The scale test compares with the rounded value, so "2.345" fails at scale 2 because it
		// rounds to 2.35, while "2.300" passes because decimal equality ignores trailing zeros.
		return decimal.TryParse(normalized, System.Globalization.NumberStyles.AllowDecimalPoint,
				System.Globalization.CultureInfo.InvariantCulture, out value)
			&& value >= min && value <= max && value == decimal.Round(value, scale);
	}
	private void UpdateTotals()
	{
		// Kiosk mode only pushes state to the kiosk and updates none of the labels below.
		if (Kiosk) { SendKioskState(); return; }
		if (customerLabel is not null)
		{
			// Only non-empty parts are joined, and the counter service adds no caption.
			customerLabel.Text = string.Join(" · ", new[]
			{
				session?.Current.Header.Customer?.Name,
				session?.Current.Header.Loyalty is { } m ? "Member: " + m.Member.Name : null,
				session?.Current.Header.Order is { } o ? "Order: " + o.Name : null,
				session?.Current.Header.LegacyOrder is { } legacy ? "Order: " + legacy.Name : null,
				session?.Current.Header.OrderTip is > 0 ? $"Tip ${N(session.Current.Header.OrderTip)}" : null,
				session?.Current.Header.Service is { } destination and not SaleService.Counter
					? SaleServices.Caption(destination) : null
			}.Where(x => !string.IsNullOrEmpty(x)));
			customerLabel.IsVisible = customerLabel.Text.Length > 0;
		}
		if (saleModeLabel is not null)
		{
			var returning = session?.Current.Header.TransactionType == 2;
			// Return mode outranks refund-next, which outranks the commercial, trial and draft
			// captions.
			saleModeLabel.Text = returning ? "** RETURN **" : refundNext ? "** REFUND NEXT ITEM **" : Commercial ? "** SALE **" : catalog is null ? "** TRIAL SALE **" : "** DRAFT SALE **";
			saleModeLabel.TextColor = refundNext || returning ? appearance.NativeControls ? AppAppearance.Danger : PosTheme.C("#FF5C71")
				: appearance.NativeControls ? AppAppearance.Success : PosTheme.C("#00E770");
		}
		// With a session, tips are added on top of the totals of the unpaid lines.
		var totals = session is null ? Pos01Calculator.UnpaidTotals(lines) : SaleTips.Include(session.Current, Pos01Calculator.UnpaidTotals(lines));
		if (subtotalLabel is not null) subtotalLabel.Text = N(totals.Subtotal);
		if (taxLabel is not null) taxLabel.Text = N(totals.Tax);
		if (standardTaxLabels.Count > 0)
		{
			var exact = new[]
			{
				lines.Sum(x => x.Taxvalue1), lines.Sum(x => x.Taxvalue2), lines.Sum(x => x.Taxvalue3),
				lines.Sum(x => x.Taxvalue4), lines.Sum(x => x.Taxvalue5)
			};
			if (session is not null)
			{
				var gratuity = RestaurantGratuity.Quote(session.Current, Pos01Calculator.UnpaidTotals(lines));
				// Gratuity taxes are added per category so the breakdown agrees with totals.Tax.
				for (var i = 0; i < 5; i++) exact[i] += gratuity.Taxes[i];
			}
			// Each category is truncated to cents, for example 1.238 becomes 1.23.
			var shown = exact.Select(x => decimal.Truncate(x * 100) / 100).ToArray();
			// The int cast drops any fraction below a cent. For exact taxes 1.238 and 2.345, the
			// shown values are 1.23 and 2.34, summing to 3.57; with totals.Tax at 3.58 the
			// remainder is 1.
			var remainder = (int)((totals.Tax - shown.Sum()) * 100);
			// Pennies lost to truncation go first to the categories with the largest
			// truncated remainder.
			var centOrder = standardTaxLabels.Keys.OrderByDescending(i => Math.Sign(remainder) * (exact[i] - shown[i])).ToArray();
			// Continuing that example, the first category lost .008 against .005, so it becomes
			// 1.24. Only keys present in standardTaxLabels receive cents, and they are used in
			// rotation when the remainder exceeds their count. A negative remainder reverses the
			// ordering and subtracts cents instead.
			for (int cent = 0; cent < Math.Abs(remainder); cent++) shown[centOrder[cent % centOrder.Length]] += Math.Sign(remainder) / 100m;
			foreach (var (index, label) in standardTaxLabels) label.Text = N(shown[index]);
		}
		// Cash figures are ignored while the sale is still Open.
		var cash = session?.Current.Header.Status == "Open" ? null : session?.Current.Header.Cash;
		var tenders = session?.Current.Header.Tenders;
		// Tender figures are used only once something has been received; otherwise the cash or
		// plain total applies.
		var exactTenders = tenders is not null && tenders.Received > 0 ? tenders : null;
		if (balanceLabel is not null) balanceLabel.Text = N(exactTenders is not null
			? exactTenders.Remaining > 0 ? exactTenders.SignedBalance : exactTenders.Change
			: cash is null ? totals.Total : cash.Balance > 0 ? cash.Balance : cash.Change);
		if (balanceTitleLabel is not null) balanceTitleLabel.Text = exactTenders is not null && exactTenders.Remaining == 0
			? exactTenders.SaleTotal < 0 ? "Refund complete" : "Change"
			: cash is null || cash.Balance != 0 ? "Balance" : "Change";
		if (discountLabel is not null) discountLabel.Text = N(totals.Discount);
		if (depositLabel is not null) depositLabel.Text = N(totals.Deposit);
		RefreshDepositSummary();
		RefreshCartModifierEditButton();
		if (ebtLabel is not null) ebtLabel.Text = N(lines.Sum(x => x.Fsvalue));
		if (wicLabel is not null) wicLabel.Text = N(lines.Sum(x => x.Wicvalue));
		// The eWIC estimate replaces the WIC sum only when no eWIC payment is applied and it
		// belongs to this sale id and revision, so a stale estimate is never shown.
		if (wicLabel is not null && session is not null && !EwicPayments.HasApplied(session.Current) && ewicEstimate is { } estimate
			&& estimate.Item1 == session.Current.Header.SaleId && estimate.Item2 == session.Current.Header.Revision) wicLabel.Text = $"≈ {N(estimate.Item3.Basket.Total)}";
		// A zero total resets the verified age, so a new sale asks again.
		if (totals.Total == 0) verifiedAge = 0;
		if (checkoutNotice is not null && checkoutMessage is not null && checkoutAction is not null)
		{
			checkoutNotice.IsVisible = exactTenders is not null && exactTenders.Remaining > 0 || cash is not null && cash.Balance > 0;
			if (exactTenders is not null)
			{
				checkoutMessage.Text = exactTenders.Remaining == 0
					? exactTenders.SaleTotal < 0 ? "Refund complete · Scan to start the next sale" : $"Sale complete · Change ${N(exactTenders.Change)} · Scan to start the next sale"
					: $"Entered ${N(exactTenders.Received)} · Remaining ${N(exactTenders.Remaining)}";
				checkoutAction.Caption = exactTenders.Remaining == 0 ? "Next sale" : "Payments";
			}
			else if (cash is not null)
			{
				var settled = session?.Current.Header.Status == "CashSettled";
				checkoutMessage.Text = settled ? $"Sale complete · Change ${N(cash.Change)} · Scan to start the next sale" : $"Cash entered ${N(cash.Received)} · Remaining ${N(cash.Balance)}";
				checkoutAction.Caption = settled ? "Next sale" : "Return to items";
			}
		}
		UpdateDualSummary();
		UpdateCommercialCheckout();
		UpdateCustomerDisplay(totals);
		// A pending PINPAD payment overrides the notice set above.
		if (session is not null && JalreraPayments.Pending(session.Current) is not null && checkoutNotice is not null && checkoutMessage is not null && checkoutAction is not null)
		{
			checkoutNotice.IsVisible = true;
			checkoutMessage.Text = "Saved PINPAD payment · Confirm its result before collecting again";
			checkoutAction.Caption = JalreraPayments.Pending(session.Current)!.State == JalreraPaymentState.Approved ? "Complete saved payment" : "Continue order";
		}
		// Checked last, a pending eWIC operation wins the notice even over a pending PINPAD
		// payment.
		if (session is not null && EwicPayments.Pending(session.Current) is not null && checkoutNotice is not null && checkoutMessage is not null && checkoutAction is not null)
		{
			checkoutNotice.IsVisible = true;
			checkoutMessage.Text = "Saved eWIC operation · Confirm its result before collecting again";
			checkoutAction.Caption = "Review eWIC";
		}
		UpdateJalreraVoidNotice();
	}

	private bool CanEditItems()
	{
		// The checks run in order, and only the first blocking condition's message is shown.
		if (session is not null && JalreraPaymentVoids.Pending(session.Current) is not null)
		{ Status("Review the saved card cancellation before editing or collecting another payment.", false); return false; }
		if (session is not null && JalreraPayments.Pending(session.Current) is not null)
		{ Status("Saved PINPAD attempt · Choose Continue order to keep working with this order.", false); return false; }
		if (session is not null && ExternalWicPayments.HasApplied(session.Current) && session.Current.Header.Status == "Tendering")
		{ Status("WIC is recorded. Complete the balance or remove its external payment entry before changing items.", false); return false; }
		if (session is not null && EwicPayments.HasApplied(session.Current) && session.Current.Header.Status == "Tendering")
		{ Status("eWIC items are approved. Complete the remaining balance before changing items.", false); return false; }
		// Only Open and Tendering sales accept edits; with no session this fails and the
		// cash-entry message is shown.
		if (session?.Current.Header.Status is "Open" or "Tendering") return true;
		var settled = session?.Current.Header.Status is "CashSettled" or "TenderSettled";
		Status(settled ? "Sale complete · Scan a product or choose Next sale. The completed sale is preserved."
			: "Finish the cash entry or choose Return to items below the item list.", false);
		return false;
	}
}
