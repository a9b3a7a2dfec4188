/*
 * Drives two views embedded in the main window: a paged browser of saved receipts and a list of
 * tip authorizations waiting for settlement. The browser builds its query either from the search
 * controls or from the filters of the last successful load, reads one page from the cart, and
 * rebuilds a clickable tile for each receipt; from the selected ticket it can reprint or show
 * vouchers. Shared flags coordinate the steps: busy blocks overlapping work, dirty blocks actions
 * after a failed load, and closed stops UI updates after Close. A generation counter, raised by
 * each load and by Close, lets a pending read check Current before it touches the UI. The tip view
 * loads saved authorizations into a grid, selects a row and shows their summed totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private sealed partial class TicketBrowser
    {
        /// <summary>
        /// Builds one clickable row for a receipt and appends it to both tiles and the visible rows
        /// panel, so the two stay in step; ShowTicketsAsync clears both before it adds a new page.
        /// </summary>
        internal void AddTicket(ReceiptDocument document)
        {
            PosGrid line = TicketGrid();
            // An 11-character invoice with a dash at index 2 is shown without its first three
            // characters, so "AB-12345678" becomes "12345678"; any other invoice is shown whole.
            string receiptNumber = document.Invoice.Length == 11 && document.Invoice[2] == '-'
                ? document.Invoice[3..]
                : document.Invoice;
            // Values are in grid column order: number, local date, local time, total, kind code.
            // The invariant culture keeps the date and time as MM/dd/yyyy and HH:mm:ss on any
            // machine.
            string[] values =
            [
                receiptNumber,
                document.CreatedAt.LocalDateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                document.CreatedAt.LocalDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                Ui.Money(document.Total),
                document.Kind == ReceiptDocumentKind.Cancellation ? "**" :
                    document.Kind == ReceiptDocumentKind.Card ? "RP" :
                    document.Kind == ReceiptDocumentKind.Card ? "PX" : "SA"
            ];
            for (int column = 0; column < values.Length; column++)
            {
                // The number and total columns (0 and 3) are bold at size 15; the others are size
                // 13.
                TextBlock cell = Ui.Text(values[column], column == 0 || column == 3 ? 15 : 13, column == 0 || column == 3, "Ink");
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
                cell.TextWrapping = TextWrapping.NoWrap;
                // The total and kind code columns are right-aligned.
                if (column >= 3)
                {
                    cell.TextAlignment = TextAlignment.Right;
                }

                Ui.Put(line, cell, 0, column);
            }

            Button button = new()
            {
                Content = line,
                Height = 52,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Ui.Brush("#102A3E")
            };
            Border box = new()
            {
                Child = button,
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                BorderBrush = Ui.Brush("#36546D"),
                Margin = new Thickness(0, 0, 0, 6),
                Background = Ui.Brush("#102A3E")
            };
            // Clicks are ignored while an operation runs or after a failed load, so the selection
            // cannot change under a reprint or point into a stale list.
            button.Click += (_, _) =>
            {
                if (!busy && !dirty)
                {
                    SelectTicket(document);
                }
            };
            tiles.Add((document, box));
            rows.Children.Add(box);
        }

        /// <summary>
        /// With search true, the filters come from the controls; otherwise the last loaded filters
        /// are reused, so Previous and Next keep the same query. A negative page, or a call while
        /// busy or closed, does nothing.
        /// </summary>
        internal async Task ShowTicketsAsync(int requestedPage, bool search = false)
        {
            if (busy || closed || requestedPage < 0)
            {
                return;
            }

            busy = true;
            RefreshStatus();
            status.Text = "Reading saved tickets…";
            // After each await, Current(generation) decides whether this result still belongs on
            // screen.
            int generation = ++this.generation;

            try
            {
                string filter = search ? invoice.Text.Trim() : loadedInvoice;
                // When the all-dates box is checked there is no date filter; otherwise the
                // calendar date is used, falling back to today.
                DateOnly? filterDate = search
                    ? allDates.IsChecked == true ? null : DateOnly.FromDateTime(calendar.SelectedDate ?? DateTime.Today)
                    : loadedDate;
                decimal? filterAmount = loadedAmount;
                if (search)
                {
                    filterAmount = null;
                    if (!string.IsNullOrWhiteSpace(amount.Text))
                    {
                        // The amount is parsed as en-US with an optional currency symbol and
                        // grouping. "$1,234.50" passes as 1234.50, but "12.345" rounds to 12.35,
                        // which differs from the parsed value, so it throws; the catch below shows
                        // the message.
                        if (!decimal.TryParse(
                                amount.Text.Trim(),
                                NumberStyles.Number | NumberStyles.AllowCurrencySymbol,
                                CultureInfo.GetCultureInfo("en-US"),
                                out decimal parsed) ||
                            decimal.Round(parsed, 2) != parsed)
                        {
                            throw new ArgumentException("Enter an amount with up to two decimal places.");
                        }

                        filterAmount = parsed;
                    }
                }

                // Index 0, or any index not listed, means no kind filter.
                ReceiptDocumentKind? filterKind = search ? types.SelectedIndex switch
                {
                    1 => ReceiptDocumentKind.Sale,
                    2 => ReceiptDocumentKind.Cancellation,
                    3 => ReceiptDocumentKind.Card,
                    4 => ReceiptDocumentKind.Card,
                    _ => null
                } : loadedKind;
                ReceiptBrowserPage receiptPage = await owner._cart.ReadReceiptBrowserAsync(
                    filter, requestedPage, filterDate, filterAmount, filterKind, lifetime.Token);
                if (!Current(generation))
                {
                    return;
                }

                // Integer division gives the last page index: a total of 45 with a page size of 20
                // gives 44 / 20 = 2, so pages 0 to 2. A total of 0 gives 0.
                int lastPage = Math.Max(0, (receiptPage.Total - 1) / receiptPage.PageSize);
                // A page past the end, for example after a search that returns fewer tickets, is
                // clamped to the last page and read again.
                if (requestedPage > lastPage)
                {
                    requestedPage = lastPage;
                    receiptPage = await owner._cart.ReadReceiptBrowserAsync(
                        filter, requestedPage, filterDate, filterAmount, filterKind, lifetime.Token);
                    if (!Current(generation))
                    {
                        return;
                    }
                }

                // Paging state and filters are committed only after a successful read, so a failed
                // search leaves the previous query in place for Previous and Next.
                page = requestedPage;
                total = receiptPage.Total;
                pageSize = receiptPage.PageSize;
                loadedInvoice = filter;
                loadedDate = filterDate;
                loadedAmount = filterAmount;
                loadedKind = filterKind;
                dirty = false;
                rows.Children.Clear();
                tiles.Clear();
                selected = null;
                foreach (ReceiptDocument document in receiptPage.Tickets)
                {
                    AddTicket(document);
                }

                // Selects the first ticket, or passes null when the page is empty.
                SelectTicket(receiptPage.Tickets.FirstOrDefault());
                // For page index 2, page size 20, 5 tickets and a total of 45, the label reads
                // "41–45 of 45" and "Page 3 of 3".
                pageLabel.Text = total == 0 ? "No tickets" :
                    $"{page * pageSize + 1}–{page * pageSize + receiptPage.Tickets.Count} of {total}\nPage {page + 1} of {lastPage + 1}";
                status.Text = total == 0 ? "No saved ticket matches these filters." :
                    "SA: Sale / return     **: Cancellation";
            }
            catch (OperationCanceledException)
            {
                if (Current(generation))
                {
                    status.Text = "Reading tickets was canceled.";
                }
            }
            catch (Exception exception)
            {
                // A failed load sets dirty and clears the selection and preview, which blocks tile
                // clicks, reprint and vouchers until a load succeeds. Known exception types show
                // their own message; any other shows a generic one.
                if (Current(generation))
                {
                    dirty = true;
                    selected = null;
                    preview.Text = "";
                    status.Text = exception is IOException or InvalidOperationException or ArgumentException or SaleConflictException
                        ? exception.Message : "Saved tickets could not be read.";
                }
            }
            finally
            {
                // busy is cleared even for a superseded load; RefreshStatus is skipped once the
                // view is closed.
                busy = false;
                if (!closed)
                {
                    RefreshStatus();
                }
            }
        }

        /// <summary>
        /// Reads every document of the selected ticket's sale. It throws when nothing is selected,
        /// and its callers catch the exception and show the message.
        /// </summary>
        internal async Task<IReadOnlyList<ReceiptDocument>> SelectedDocumentsAsync()
        {
            ReceiptDocument document = selected ?? throw new InvalidOperationException("Select a ticket.");
            return await owner._cart.ReadReceiptDocumentsAsync(document.SaleId, lifetime.Token);
        }

        /// <summary>
        /// Does nothing without station devices. Cancellation and Card tickets are reprinted
        /// through the cart; any other kind is sent to the station devices as a package of the
        /// sale's documents. The returned text becomes the status.
        /// </summary>
        internal async Task ReprintSelectedAsync()
        {
            if (busy || dirty || selected is null || owner._stationDevices is null)
            {
                return;
            }

            busy = true;
            RefreshStatus();
            status.Text = "Sending the saved receipt…";
            try
            {
                IReadOnlyList<ReceiptDocument> documents = await SelectedDocumentsAsync();
                // Tile clicks are ignored while busy, so selected is still the ticket whose
                // documents were just read.
                status.Text = selected.Kind is ReceiptDocumentKind.Cancellation or ReceiptDocumentKind.Card
                    ? await owner._cart.ReprintJalreraResponseAsync(selected, lifetime.Token)
                    : await owner._stationDevices.PrintReceiptAsync(new PracticeSaleWorkspace.ReceiptPackage(selected.Invoice, documents), lifetime.Token, true);
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
            }
            finally
            {
                busy = false;
                if (!closed)
                {
                    RefreshStatus();
                }
            }
        }

        /// <summary>
        /// Guards synchronously and returns a completed task, so a blocked request starts no async
        /// work.
        /// </summary>
        internal Task ShowVouchersAsync()
        {
            if (busy || dirty || selected is null)
            {
                return Task.CompletedTask;
            }

            return ShowVouchersAsyncCore();
        }

        /// <summary>
        /// busy covers only reading the documents and building the card; the card stays open after
        /// busy is cleared, until its Close button runs.
        /// </summary>
        private async Task ShowVouchersAsyncCore()
        {
            busy = true;
            RefreshStatus();
            try
            {
                IReadOnlyList<ReceiptDocument> documents = await SelectedDocumentsAsync();
                StackPanel content = new() { Margin = new Thickness(20) };
                content.Children.Add(Ui.Text("Vouchers", 26, true, "Ink"));
                // Each entry shows a document's kind and invoice; its index matches documents,
                // which Select relies on.
                ComboBox choices = new()
                {
                    ItemsSource = documents.Select(x => $"{x.Kind} · {x.Invoice}").ToArray(),
                    SelectedIndex = 0,
                    MinHeight = 44
                };
                content.Children.Add(choices);
                TextBox text = new()
                {
                    IsReadOnly = true,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 15,
                    Height = Math.Max(220, owner.ActualHeight - 260),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                content.Children.Add(text);

                void Select()
                {
                    // Guards against an index of -1, when no entry is selected.
                    if (choices.SelectedIndex >= 0)
                    {
                        text.Text = ReceiptDocuments.DisplayText(documents[choices.SelectedIndex]);
                    }
                }

                choices.SelectionChanged += (_, _) => Select();
                Select();
                // The button needs a callback before ShowEmbeddedCard returns the real close
                // action. The lambda reads closeView when clicked, so it runs the action assigned
                // below.
                Action closeView = () => { };
                Button close = Ui.Button("Close", () => closeView(), "red", null, 18);
                close.Height = 50;
                content.Children.Add(close);
                closeView = owner.ShowEmbeddedCard(content, 760);
                close.Focus();
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
            }
            finally
            {
                busy = false;
                if (!closed)
                {
                    RefreshStatus();
                }
            }
        }

        /// <summary>
        /// Ignored while busy. Focus returns to the input so typing continues after the toggle.
        /// </summary>
        internal void ToggleKeyboard()
        {
            if (busy)
            {
                return;
            }

            keyboard.Visibility = keyboard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            keyboardButton.Content = keyboard.Visibility == Visibility.Visible ? "Hide keyboard" : "Keyboard";
            keyboardInput.Focus();
        }

        /// <summary>
        /// The 37 keys fill rows of ten, using index / 10 for the row and index % 10 for the
        /// column. "L" at index 28 lands on row 2, column 8, and "Z" to "M" fill row 3, columns 0
        /// to 6. Row 4 holds Clear, Delete and Search starting at columns 0, 3 and 6.
        /// </summary>
        internal void BuildKeyboard()
        {
            const string keys = "1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM";
            for (int index = 0; index < keys.Length; index++)
            {
                // A fresh local for each key, so each button's lambda types its own character.
                string value = keys[index].ToString();
                Ui.Put(keyboard, Ui.Button(value, () => TypeKey(value), "slate", null, 17), index / 10, index % 10);
            }

            Ui.Put(keyboard, Ui.Button("Clear", () => keyboardInput.Clear(), "red", null, 15), 4, 0, 1, 3);
            Ui.Put(keyboard, Ui.Button("Delete", DeleteKey, "slate", null, 15), 4, 3, 1, 3);
            Ui.Put(keyboard, Ui.Button("Search", () => _ = ShowTicketsAsync(0, true), "blue", null, 16), 4, 6, 1, 4);
        }

        /// <summary>
        /// Removes the last character whatever the caret position; empty text is left alone.
        /// </summary>
        internal void DeleteKey()
        {
            if (keyboardInput.Text.Length > 0)
            {
                keyboardInput.Text = keyboardInput.Text[..^1];
            }
        }

        /// <summary>
        /// Ignored while busy, or when the current length plus the key would exceed MaxLength. Any
        /// selected text is replaced, and the caret then moves to the end.
        /// </summary>
        internal void TypeKey(string value)
        {
            if (busy || keyboardInput.Text.Length + value.Length > keyboardInput.MaxLength)
            {
                return;
            }

            keyboardInput.SelectedText = value;
            keyboardInput.CaretIndex = keyboardInput.Text.Length;
            keyboardInput.Focus();
        }

        internal void SearchClicked(object sender, RoutedEventArgs e)
        {
            _ = ShowTicketsAsync(0, true);
        }

        internal void ReturnClicked(object sender, RoutedEventArgs e)
        {
            ReturnSelected();
        }

        /// <summary>
        /// Previous from page 0 requests -1, which ShowTicketsAsync ignores; Next past the end is
        /// clamped there.
        /// </summary>
        internal void PreviousClicked(object sender, RoutedEventArgs e)
        {
            _ = ShowTicketsAsync(page - 1);
        }

        internal void NextClicked(object sender, RoutedEventArgs e)
        {
            _ = ShowTicketsAsync(page + 1);
        }

        internal void VouchersClicked(object sender, RoutedEventArgs e)
        {
            _ = ShowVouchersAsync();
        }

        internal void ReprintClicked(object sender, RoutedEventArgs e)
        {
            _ = ReprintSelectedAsync();
        }

        internal void KeyboardClicked(object sender, RoutedEventArgs e)
        {
            ToggleKeyboard();
        }

        internal void Resize(object sender, SizeChangedEventArgs e)
        {
            // Clamped between 520 and 720: a window height of 900 gives 720, and 600 gives 530.
            body.Height = Math.Max(520, Math.Min(720, owner.ActualHeight - 70));
        }

        /// <summary>
        /// Runs only once. It detaches the resize handler and raises generation, so pending loads
        /// drop their results. It then cancels and disposes the lifetime source and completes
        /// answer, which lets whoever awaits the browser continue.
        /// </summary>
        internal void Close()
        {
            if (closed)
            {
                return;
            }

            closed = true;
            owner.SizeChanged -= resize;
            generation++;
            lifetime.Cancel();
            lifetime.Dispose();
            answer.TrySetResult();
        }
    }

    private sealed partial class TipSettlementView
    {
        public PosGrid body = null!;
        public MainWindow owner = null!;
        public DataGrid list = null!;
        public Action close = null!;
        /// <summary>
        /// Set while a load runs; RefreshButtons then disables the grid and buttons and shows the
        /// progress bar.
        /// </summary>
        public bool busy;
        public Button settle = null!;
        public Button exit = null!;
        public ProgressBar progress = null!;
        /// <summary>
        /// Once set, a finishing load leaves the controls untouched.
        /// </summary>
        public bool closed;
        public CancellationTokenSource lifetime = null!;
        public TextBlock totals = null!;
        public TextBlock status = null!;

        internal void FitBody()
        {
            // Clamped between 340 and 680: a window height of 800 gives 630.
            body.Height = Math.Max(340, Math.Min(680, owner.ActualHeight - 170));
        }

        internal void AddColumn(string title, string path, double width)
        {
            // Star widths share the grid's width in proportion to the given values.
            list.Columns.Add(new DataGridTextColumn
            {
                Header = title,
                Binding = new Binding(path),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star)
            });
        }

        internal void OnSettle()
        {
            SettleSelectedAsync();
        }

        internal void OnExit()
        {
            close();
        }

        internal void RefreshButtons()
        {
            list.IsEnabled = !busy;
            // Settle is enabled only when idle and the selected row's Source reports CanSettle; no
            // selection or a null Source disables it.
            settle.IsEnabled = !busy && (list.SelectedItem as TipRow)?.Source?.CanSettle == true;
            exit.IsEnabled = !busy;
            progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads every saved tip authorization and shows one row for each. The row whose
        /// OperationId equals select is selected, or the first row when select is null. A select
        /// value with no match leaves nothing selected.
        /// </summary>
        internal async Task LoadAsync(Guid? select = null)
        {
            if (busy || closed)
            {
                return;
            }

            busy = true;
            RefreshButtons();
            try
            {
                IReadOnlyList<SavedTipAuthorization> authorizations =
                    await owner._cart.ReadTipAuthorizationsAsync(lifetime.Token);
                // After the await, a closed view is left as it is.
                if (closed)
                {
                    return;
                }

                TipRow[] tipRows = authorizations.Select(ToTipRow).ToArray();
                list.ItemsSource = tipRows;
                list.SelectedItem = select is null
                    ? tipRows.FirstOrDefault()
                    : tipRows.FirstOrDefault(x => x.Source.OperationId == select);
                (decimal purchase, decimal tip, decimal total) = FoxProTipAuthorization.Totals(
                    authorizations.Select(x => new FoxProTipRow(
                        x.Invoice, "**** " + x.LastFour, x.OriginalReference, x.OriginalAuthorization,
                        x.Purchase, x.Tip, "", "")));
                totals.Text = $"Purchase ${purchase:0.00}     Tip ${tip:0.00}     Total ${total:0.00}";
                status.Text = tipRows.Length == 0
                    ? "No PREAUTH transactions are waiting for tip settlement."
                    : "Select a PREAUTH with no tip.";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Other failures show their message after it passes through
                // UserFacingMessages.Text.
                status.Text = UserFacingMessages.Text(exception.Message);
            }
            finally
            {
                busy = false;
                if (!closed)
                {
                    RefreshButtons();
                }
            }
        }
    }
}
