/*
 * Shows a finished account payment's receipt in an embedded card. The record is formatted by
 * AccountPayments.Format into a read-only, scrolling text box in a monospaced font, with a Close
 * button below. The card height follows the window within 430 to 760. close is assigned after
 * ShowEmbeddedCard returns, and the button's lambda reads the variable, so it runs that action.
 */
using Core = OblaRo.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Wpf;

sealed partial class MainWindow
{
    void ShowAccountPaymentReceipt(Core.AccountPaymentRecord record)
    {
        var receiptGrid = Ui.Grid("Auto,*,54", "*", 0, 10);
        receiptGrid.Margin = new Thickness(20);
        receiptGrid.Height = Math.Max(430, Math.Min(760, ActualHeight - 60));
        Ui.Put(receiptGrid, Ui.Text("Account receipt", 27, true, "Ink"), 0, 0, 1, 1);
        var receipt = new System.Windows.Controls.TextBox { Text = Core.AccountPayments.Format(record), IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 17, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Ui.Put(receiptGrid, receipt, 1, 0, 1, 1);
        Action close = () => { };
        var closeButton = Ui.Button("Close", () => { close(); }, "red", size: 18);
        Ui.Put(receiptGrid, closeButton, 2, 0, 1, 1);
        close = ShowEmbeddedCard(receiptGrid, 760);
        closeButton.Focus();
    }
}
