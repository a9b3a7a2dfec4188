/*
 * Small static selector and guard methods that map or test values from the till's domain types:
 * cash counts, detail lines, tenders, allocations, devices and receipts. Each one reads or
 * compares fields of its argument and keeps no state. Two are input event handlers that keep text
 * entry to ASCII digits.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Remote;
using WpfButton = System.Windows.Controls.Button;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfWindow = System.Windows.Window;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : WpfWindow
{
    private static class Selectors
    {
        public static decimal Denomination(CashCount x) => x.Denomination;

        public static int Count(CashCount x) => x.Count;

        public static void RejectNonDigitText(object sender, TextCompositionEventArgs e)
        {
            // Any non-digit character marks the input as handled so it is dropped: "12a" is
            // rejected, and empty text passes.
            e.Handled = e.Text.Any(c => !char.IsAsciiDigit(c));
        }

        public static void RejectNonDigitPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Paste is cancelled when the data is not a text string or holds any non-digit; an
            // empty string still pastes.
            if (e.DataObject.GetData(DataFormats.Text) is not string text
                || text.Any(c => !char.IsAsciiDigit(c)))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Every character becomes one asterisk, so the masked length equals the input length.
        /// </summary>
        public static string Mask(char c) => "*";

        public static Visibility ButtonVisibility(WpfButton x) => x.Visibility;

        public static bool IsNotCash(TenderEntry x) => x.Kind != TenderKind.Cash;

        public static (UIElement, bool) EnabledState(UIElement x) => (x, x.IsEnabled);

        /// <summary>
        /// Exact, case-sensitive match: "db" is false.
        /// </summary>
        public static bool IsDatabase(FirebirdTarget x) => x.Name == "DB";

        public static (AccountAllocation, int) Indexed(AccountAllocation x, int i) => (x, i);

        public static bool IsPending(JalreraPaymentOperation x)
            => x.State is JalreraPaymentState.Pending;

        /// <summary>
        /// Zero or negative payments count as no payment.
        /// </summary>
        public static bool HasPayment(AccountAllocation x) => x.Payment > 0m;

        public static int Length(string x) => x.Length;

        /// <summary>
        /// A line is live only when Borrador is zero and no edit removed it as a modifier.
        /// </summary>
        public static bool IsLiveLine(DetailLine x) => x.Borrador == 0 && !x.ModifierRemovedByEdit;

        public static int RestaurantGuest(DetailLine x) => x.RestaurantGuest;

        public static (int, string) CheckChoice(RestaurantCheckSummary check, int index)
            => (index, check.Restaurant.CheckName + " · $" + Ui.Money(check.Total));

        /// <summary>
        /// A line counts as a modifier whenever its parent id is any non-empty Guid.
        /// </summary>
        public static bool IsModifier(DetailLine x) => x.ModifierParentId != Guid.Empty;

        public static Guid ModifierRoot(DetailLine x) => x.ModifierRootId;

        public static int LineId(DetailLine x) => x.Id;

        public static (int, string) GuestChoice(int x) => (x, RestaurantGuestLabel(x));

        /// <summary>
        /// Inclusive range space (0x20) through tilde (0x7E).
        /// </summary>
        public static bool IsPrintableAscii(char c) => c >= ' ' && c <= '~';

        /// <summary>
        /// Exact, case-sensitive match against these eleven states; any other value, including
        /// null, is not failing.
        /// </summary>
        public static bool IsFailingDeviceState(SupportDeviceHealthItem x)
            => x.state is "offline"
                or "disconnected"
                or "reconnecting"
                or "error"
                or "unavailable"
                or "no_response"
                or "scale_error"
                or "display_error"
                or "paper_out"
                or "paper_jam"
                or "check_connection";

        /// <summary>
        /// The Kind enum name, then the invoice.
        /// </summary>
        public static string ReceiptLabel(ReceiptDocument x) => x.Kind.ToString() + " · " + x.Invoice;

        public static decimal FoodStampValue(DetailLine x) => x.Fsvalue;

        public static decimal WicValue(DetailLine x) => x.Wicvalue;
    }
}
