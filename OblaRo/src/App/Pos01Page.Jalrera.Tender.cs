using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Wpf;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
#if WINDOWS
using Windows.System;
using Windows.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page
{
	/// <summary>
	/// Starts a card or terminal tender, but only when the page is idle with no unsaved writes.
	/// </summary>
	private async Task JalreraTender(TenderKind kind, decimal kioskTip = 0, decimal? initialAmount = null)
	{
		if (!Commercial || store is null || session is null || editing || loading || pendingWrites != 0 || loadingProductList) return;
		var awaitingAccountPayment = store.ReadAccountDraft();
		// A terminal payment whose result is unknown or still unreported blocks new terminal use,
		// so no second charge can start.
		if (awaitingAccountPayment is not null &&
			awaitingAccountPayment.Operations.Any(static x => x.State is JalreraPaymentState.Uncertain or JalreraPaymentState.Approved))
		{
			Status("Resume the account card payment in option 10 before using the terminal again.", false);
			return;
		}
		// A pending terminal payment on the current sale resumes before any new balance is
		// tendered.
		if (JalreraPayments.Pending(session.Current) is not null) await IntegratedJalreraTender(kind, 0m, null);
		else if (HasNewPaymentBalance(kind))
		{
			if (posInstallation?.PaymentVisibility.Hidden(kind) == true)
			{
				Status("This payment method is hidden in Setup.", false);
				return;
			}
			// Marks the page busy while reading the interface; the finally clears it and restores
			// focus on every path, including early returns.
			editing = true;
			int paymentInterface;
			try
			{
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
				paymentInterface = await commercialGateway!.ReadPaymentInterfaceAsync(timeout.Token);
			}
			catch (Exception failure) when (failure is IOException or InvalidOperationException or OperationCanceledException)
			{ PaidSaleDiagnostics.Report("Kiosk.PaymentInterface",
				session!.Current.Header.SaleId, "", "Interface unavailable; local order retained.", failure); StatusError("Payment interface unavailable · Choose an available payment method"); return; }
			catch (Exception failure)
			{ PaidSaleDiagnostics.Report("Kiosk.PaymentInterface",
				session!.Current.Header.SaleId, "", "Interface unavailable; local order retained.", failure); StatusError("Payment interface unavailable · Choose an available payment method"); return; }
			finally { editing = false; FocusCode(); }
			// The kiosk accepts only interfaces 3 and 6, the two routed to the integrated terminal
			// below.
			if (Kiosk && paymentInterface is not (3 or 6))
			{
				await Message("Card payment", "Card payment is unavailable. Please ask a team member.");
				return;
			}
			if (ExternalCardPayments.NoInterface(paymentInterface))
			{
				// The amount goes into the entry buffer in cents, e.g. 12.50 becomes "1250".
				if (initialAmount is decimal initial) { buffer = (initial * 100m).ToString("0", CultureInfo.InvariantCulture); UpdateInput(); }
				await CommercialTender(kind, null, false, paymentInterface, false);
			}
			else if (paymentInterface == 3 || paymentInterface == 6)
			{
				await IntegratedJalreraTender(kind, kioskTip, initialAmount);
			}
			else
			{
				await Message("Payment interface", "This interface is not integrated. Select None for external payments or PINPAD Payment for an integrated terminal.");
			}
		}
	}
}
