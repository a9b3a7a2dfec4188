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
            // Typed text containing any non-ASCII-digit character is rejected as a whole; Unicode
            // digits from other scripts are rejected too.
            e.Handled = e.Text.Any(c => !char.IsAsciiDigit(c));
        }

        public static void RejectNonDigitPaste(object sender, DataObjectPastingEventArgs e)
        {
            // A paste is cancelled when it has no text form or contains any character that is not
            // an ASCII digit.
            if (e.DataObject.GetData(DataFormats.Text) is not string text
                || text.Any(c => !char.IsAsciiDigit(c)))
            {
                e.CancelCommand();
            }
        }

        public static string Mask(char c) => "*";

        public static Visibility ButtonVisibility(WpfButton x) => x.Visibility;

        public static bool IsNotCash(TenderEntry x) => x.Kind != TenderKind.Cash;

        public static (UIElement, bool) EnabledState(UIElement x) => (x, x.IsEnabled);

        public static bool IsDatabase(FirebirdTarget x) => x.Name == "DB";

        public static (AccountAllocation, int) Indexed(AccountAllocation x, int i) => (x, i);

        /// <summary>
        /// Both pending and in-progress operations count as unfinished payments.
        /// </summary>
        public static bool IsPending(JalreraPaymentOperation x)
            => x.State is JalreraPaymentState.Pending;

        public static bool HasPayment(AccountAllocation x) => x.Payment > 0m;

        public static int Length(string x) => x.Length;

        /// <summary>
        /// A line is live only when Borrador is 0 and it was not removed as a modifier by an edit.
        /// </summary>
        public static bool IsLiveLine(DetailLine x) => x.Borrador == 0 && !x.ModifierRemovedByEdit;

        public static int RestaurantGuest(DetailLine x) => x.RestaurantGuest;

        public static (int, string) CheckChoice(RestaurantCheckSummary check, int index)
            => (index, check.Restaurant.CheckName + " · $" + Ui.Money(check.Total));

        /// <summary>
        /// A line is a modifier exactly when it has a non-empty parent id.
        /// </summary>
        public static bool IsModifier(DetailLine x) => x.ModifierParentId != Guid.Empty;

        public static Guid ModifierRoot(DetailLine x) => x.ModifierRootId;

        public static int LineId(DetailLine x) => x.Id;

        public static (int, string) GuestChoice(int x) => (x, RestaurantGuestLabel(x));

        public static bool IsPrintableAscii(char c) => c >= ' ' && c <= '~';

        /// <summary>
        /// Any of these device states counts as failing; any other state string, including unknown
        /// ones, does not.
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

        public static string ReceiptLabel(ReceiptDocument x) => x.Kind.ToString() + " · " + x.Invoice;

        public static decimal FoodStampValue(DetailLine x) => x.Fsvalue;

        public static decimal WicValue(DetailLine x) => x.Wicvalue;
    }

    private sealed partial class CatalogBrowser
    {
        public bool compact;
        public double cellSize;
        public WpfDataGrid table;
        public int page;
        public bool hasMore;
        public bool busy;
        public bool closed;
        public Action close;
        public CatalogItemSearch mode;
        public WpfButton[] tabButtons;
        public TextBox search;
        public TextBlock range;
        public TextBlock status;
        public WpfButton find;
        public WpfButton add;
        public WpfButton done;
        public WpfButton previous;
        public WpfButton next;
        public MainWindow owner;
        public PosGrid body;

        public void SearchFirstPage()
        {
            // These handlers start the search or editor and do not wait; failures inside
            // SearchAsync are reported in the status line.
            _ = SearchAsync(0);
        }

        public void AddColumn(
            string header,
            string path,
            DataGridLength width,
            TextAlignment align = TextAlignment.Left,
            double? size = null,
            bool bold = false)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, align));
            // Compact layouts use 6-unit side margins instead of 10 to fit more text in each cell.
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(compact ? 6 : 10, 0, compact ? 6 : 10, 0)));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // Without an explicit size, the browser-wide cell size applies.
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, size ?? cellSize));
            if (bold)
            {
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            }

            table.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = width,
                ElementStyle = style
            });
        }

        public void EditClicked(object sender, RoutedEventArgs e)
        {
            if (sender is WpfButton button && button.DataContext is CatalogBrowserRow row)
            {
                _ = OpenEditorAsync(row.Item);
            }
        }

        public void PreviousPage()
        {
            if (page > 0)
            {
                _ = SearchAsync(page - 1);
            }
        }

        public void NextPage()
        {
            if (hasMore)
            {
                _ = SearchAsync(page + 1);
            }
        }

        public void AddItem()
        {
            _ = OpenEditorAsync(null);
        }

        public void Done()
        {
            // Closing is refused while a search runs, so a pending result is not applied after
            // close.
            if (!busy)
            {
                closed = true;
                close();
            }
        }

        public void UpdateTabs()
        {
            // Exactly four tab buttons are expected, ordered to match the numeric values of
            // CatalogItemSearch.
            for (int index = 0; index < 4; index++)
            {
                bool selected = index == (int)mode;
                tabButtons[index].SetResourceReference(Control.BackgroundProperty, selected ? "Key" : "Panel");
                tabButtons[index].SetResourceReference(Control.BorderBrushProperty, selected ? "Accent" : "Edge");
                tabButtons[index].BorderThickness = new Thickness(selected ? 1.2 : 1d);
            }
        }

        public void SetMode(CatalogItemSearch value)
        {
            // Switching tabs mid-search would pair results with the wrong mode, so it is refused
            // while busy; picking the current tab keeps the typed text.
            if (busy || mode == value)
            {
                return;
            }

            mode = value;
            search.Clear();
            search.ToolTip = value switch
            {
                CatalogItemSearch.Barcode => "UPC, alternate barcode or item ID",
                CatalogItemSearch.DescriptionStartsWith => "Description starts with",
                CatalogItemSearch.ReferenceStartsWith => "Reference starts with",
                _ => "Description contains"
            };
            // A new mode clears the old results and paging, since they were produced by a
            // different kind of search.
            table.ItemsSource = null;
            page = 0;
            hasMore = false;
            range.Text = "0 items · Page 1";
            status.Text = "Enter your search, then press Search.";
            UpdateTabs();
            search.Focus();
        }

        public void UpdateBusy()
        {
            search.IsEnabled = table.IsEnabled = find.IsEnabled = add.IsEnabled = done.IsEnabled = !busy;
            foreach (var button in tabButtons)
            {
                button.IsEnabled = !busy;
            }

            // Paging stays disabled while busy and at its bounds: previous needs a page above 0,
            // next needs the last read to report more items.
            previous.IsEnabled = !busy && page > 0;
            next.IsEnabled = !busy && hasMore;
            Ui.SetWorking(find, busy);
        }

        public async Task SearchAsync(int target = 0)
        {
            // Only one search runs at a time, and none starts after close; a repeated Enter or
            // click while busy is ignored rather than queued.
            if (busy || closed)
            {
                return;
            }

            busy = true;
            UpdateBusy();
            status.Text = "Searching catalog…";
            try
            {
                // The search is cancelled when the window's lifetime ends or after 15 seconds,
                // whichever comes first; a timeout surfaces as an exception and its message is
                // shown in the status line.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(owner._lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var result = await owner._cart.ReadCatalogItemsAsync(search.Text, mode, target, timeout.Token);
                // The browser may have been closed while the read was awaiting; its controls are
                // then left untouched.
                if (closed)
                {
                    return;
                }

                var rows = result.Items.Select(x => new CatalogBrowserRow(x)).ToArray();
                table.ItemsSource = rows;
                // Page and hasMore change only after a successful read, so a failed search keeps
                // the previous page and its paging buttons.
                page = target;
                hasMore = result.HasMore;
                // Pages hold ten items, so the first row number is page * 10 + 1; page 2 with 4
                // rows shows "21–24   ·   Page 3".
                int first = rows.Length == 0 ? 0 : page * 10 + 1;
                range.Text = rows.Length == 0
                    ? "0 items · Page " + (page + 1)
                    : $"{first}–{first + rows.Length - 1}   ·   Page {page + 1}";
                status.Text = rows.Length == 0
                    ? "No items to display."
                    : "Use the pencil to edit an item, or Add to create one.";
            }
            catch (Exception ex)
            {
                status.Text = OblaRo.App.UserFacingMessages.Text(ex.Message);
            }
            finally
            {
                // Busy is cleared even after a failure or a close, so a later search is never
                // blocked; controls are refreshed only while the browser is open.
                busy = false;
                if (!closed)
                {
                    UpdateBusy();
                }
            }
        }

        public void SearchKeyDown(object sender, KeyEventArgs e)
        {
            // Auto-repeat of a held Enter key is ignored, so holding Enter does not fire a stream
            // of searches.
            if (e.Key == Key.Enter && !e.IsRepeat)
            {
                e.Handled = true;
                _ = SearchAsync(0);
            }
        }

        public void TableDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (table.SelectedItem is CatalogBrowserRow row)
            {
                _ = OpenEditorAsync(row.Item);
            }
        }

        public void OwnerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The body height follows the owner minus its chrome, capped at 680 (compact) or 850
            // and never below 560; an owner 700 high gives 612 compact or 682 otherwise.
            body.Height = Math.Max(560d, Math.Min(compact ? 680 : 850, owner.ActualHeight - (compact ? 88 : 18)));
        }

        public void Closed()
        {
            closed = true;
            // Unhooking the size handler stops a closed browser from resizing its body.
            owner.SizeChanged -= OwnerSizeChanged;
        }
    }
}
