/*
 * Sizes the main sale window from its viewport, builds the cart grid's columns and bindings, and
 * runs the loyalty member flow on embedded cards. ApplySourceLayout reads the root's measured
 * size, asks MainLayoutMetrics for a scale factor and measurements, and pushes them into the
 * header, footer, rail, cart grid, product area and tender buttons. It indexes the nine cart
 * columns that BuildCartColumns creates, so those columns must exist first. The amount and
 * description cells bind to each row's Calculated line and to SaleProjectionProperty.
 * ShowLoyaltyMember loops over the action card and the member search card, each of which returns a
 * Task completed by the card, and rechecks the sale after each await before changing it.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;
using OblaRo.Remote;
using OblaRo.Storage;
using OblaRo.Sync;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Called again whenever the layout must be recomputed, and every size derives from the one
    /// factor. Restaurant mode keeps only a zero margin and skips the rest.
    /// </summary>
    private void ApplySourceLayout()
    {
        if (RestaurantActive)
        {
            _root.Margin = new Thickness(0);
            return;
        }

        // The margins are added back because this method sets them itself further down. Measuring
        // ActualWidth alone would shrink the viewport on every pass. For example, ActualWidth 1000
        // with margins of 20 on each side gives 1040.
        var totalWidth = _root.ActualWidth + _root.Margin.Left + _root.Margin.Right;
        var totalHeight = _root.ActualHeight + _root.Margin.Top + _root.Margin.Bottom;
        // Before the first layout pass both sizes are zero, so the method stops rather than derive
        // a factor from nothing.
        if (totalWidth <= 0 || totalHeight <= 0) return;
        var metrics = MainLayoutMetrics.ForViewport(totalWidth, totalHeight);
        var factor = metrics.Factor;
        Ui.ApplyMainScale(_root, factor);
        RefreshTenderLayout(factor);
        _root.Margin = new Thickness(metrics.OuterX, metrics.OuterY, metrics.OuterX, metrics.OuterY);
        _root.RowDefinitions[0].MinHeight = 70;
        _body.SetSpacing(metrics.MainGap, 0);
        // The left panel gap only matters when the shortcut rail is shown beside the cart.
        _left.SetSpacing(_cartShortcutsVisible ? metrics.MainGap : 0, 0);
        // KeypadShare splits the controls into two star columns, for example 0.4 gives 0.4* and
        // 0.6*.
        _controls.SetColumn(0, new GridLength(metrics.KeypadShare, GridUnitType.Star));
        _controls.SetColumn(1, new GridLength(1 - metrics.KeypadShare, GridUnitType.Star));
        _headerGrid.SetColumn(0, new GridLength(metrics.WeightWidth));
        _headerGrid.SetColumn(2, GridLength.Auto);
        // The width is only set when the layers are wider than the inset, because WPF rejects a
        // negative Width.
        if (_layers.ActualWidth > metrics.HeaderInset)
            _headerActions.Width = _layers.ActualWidth - metrics.HeaderInset;
        if (_headerChrome != null)
        {
            // Padding and corner radius scale with the factor but have floors of 6 and 14, so
            // small screens keep usable chrome.
            _headerChrome.Padding = new Thickness(metrics.HeaderInset, Math.Max(6, 10 * factor), metrics.HeaderInset, Math.Max(6, 10 * factor));
            _headerChrome.CornerRadius = new CornerRadius(Math.Max(14, 18 * factor));
        }
        // 155 times the factor is clamped to 130..200. A factor of 1.5 gives 232.5, which is
        // clamped to 200.
        _footerGrid.SetColumn(2, new GridLength(Math.Clamp(155 * factor, 130, 200)));
        if (_footerChrome != null)
            _footerChrome.Padding = new Thickness(metrics.HeaderInset, Math.Max(6, 8 * factor), metrics.HeaderInset, Math.Max(6, 8 * factor));
        // The rail width is derived from the body height for seven rail rows.
        var rail = metrics.RailWidth(_body.ActualHeight, 7);
        _rail.Width = rail;
        _rail.Visibility = _cartShortcutsVisible ? Visibility.Visible : Visibility.Collapsed;
        _left.SetColumn(0, _cartShortcutsVisible ? GridLength.Auto : new GridLength(0));
        // With the shortcuts hidden and the body measured, the left column gets a fixed width. A
        // body of 1210, a gap of 10 and a rail of 80 give 1200/2 - 80 - 10 = 510. Otherwise it
        // takes one star.
        _body.SetColumn(0, _cartShortcutsVisible || _body.ActualWidth <= 0
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(Math.Max(0, (_body.ActualWidth - metrics.MainGap) / 2 - rail - metrics.MainGap)));
        _rail.SetSpacing(0, metrics.RailGap);
        _rail.VerticalAlignment = metrics.Compact ? VerticalAlignment.Top : VerticalAlignment.Stretch;
        // In compact mode each of the seven rows is a square of rail height; otherwise the rows
        // share the rail's height evenly.
        for (var row = 0; row < 7; row++)
            _rail.SetRow(row, metrics.Compact ? new GridLength(rail) : new GridLength(1, GridUnitType.Star));
        var railIndex = 0;
        foreach (var button in _rail.Children.OfType<Button>())
        {
            // The first five rail buttons get small text and the rest larger text. At factor 1
            // these are 12 and 22.
            button.FontSize = railIndex++ >= 5 ? Math.Clamp(22 * factor, 18, 28) : Math.Clamp(12 * factor, 10, 16);
            // NaN returns the button to automatic sizing so it can stretch to its row.
            button.Width = metrics.Compact ? rail : double.NaN;
            button.Height = metrics.Compact ? rail : double.NaN;
            button.HorizontalAlignment = metrics.Compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            button.VerticalAlignment = metrics.Compact ? VerticalAlignment.Center : VerticalAlignment.Stretch;
            button.Margin = new Thickness(0);
            button.Padding = new Thickness(metrics.Compact ? 2 : 6);
            if (button.Content is StackPanel content)
                foreach (var image in content.Children.OfType<Image>())
                {
                    image.Height = image.Width = metrics.Compact ? 18 : Math.Clamp(27 * factor, 21, 32);
                    image.Margin = new Thickness(0, 0, 0, metrics.Compact ? 2 : 5);
                }
        }
        _cartGrid.ColumnHeaderHeight = Math.Max(48, 48 * factor);
        _scan.FontSize = Math.Clamp(30 * factor, 22, 40);
        // NaN lets each row size to its content, so multi-line description cells can grow.
        _cartGrid.RowHeight = double.NaN;
        _cartGrid.FontSize = Math.Max(10, 13 * factor);
        ApplyCartInteractionScale(factor);
        // Weights are indexed by display position, not by source column. The dual-pricing weights
        // give zero width to display positions 2 to 5.
        var weights = DualActive ? new double[] { 38, 371, 0, 0, 0, 0, 60, 120, 120 } : metrics.CartColumnWeights;
        for (var source = 0; source < _cartGrid.Columns.Count; source++)
        {
            // The value from VisualCartColumn sets both the display order and which weight the
            // column receives.
            _cartGrid.Columns[source].DisplayIndex = VisualCartColumn(source);
            _cartGrid.Columns[source].Width = new DataGridLength(weights[VisualCartColumn(source)], DataGridLengthUnitType.Star);
        }
        // These collapse the #, UPC, F, W and T columns, which leaves ITEM NAME, QTY, PRICE and
        // TOTAL visible.
        _cartGrid.Columns[0].Visibility = Visibility.Collapsed;
        _cartGrid.Columns[2].Visibility = Visibility.Collapsed;
        foreach (var hiddenLifecycle in new[] { 3, 4, 8 })
            _cartGrid.Columns[hiddenLifecycle].Visibility = Visibility.Collapsed;
        // In dual pricing the two amount columns are relabelled as cash-discount and regular
        // prices.
        _cartGrid.Columns[6].Header = DualActive ? "CASH DISCOUNT" : "PRICE";
        _cartGrid.Columns[7].Header = DualActive ? "REGULAR PRICE" : "TOTAL";
        _products.SetRow(1, new GridLength(Math.Max(48, 54 * factor)));
        _products.SetRow(3, new GridLength(48));
        ApplyProductSizing();
        ApplyMenuSizing(factor);
        // The product viewport refresh is queued after the product and menu sizes change, so it
        // sees the new sizes.
        _productViewport.QueueRefresh();
        foreach (var button in _horizontalTenders)
            if (button.Content is StackPanel content)
            {
                // Compact tender buttons stack the icon above the label; otherwise the icon sits
                // to its left with a right margin.
                content.Orientation = metrics.Compact ? WpfOrientation.Vertical : WpfOrientation.Horizontal;
                foreach (var image in content.Children.OfType<Image>())
                {
                    image.Width = image.Height = metrics.Compact ? 19 : 22;
                    image.Margin = metrics.Compact
                        ? new Thickness(0, 0, 0, 2)
                        : new Thickness(0, 0, 4, 0);
                }
            }
    }
    /// <summary>
    /// Creates the nine cart columns in header order. Column positions matter because
    /// ApplySourceLayout, CartCellConverter and CartAmountProjection all receive or use these
    /// indices.
    /// </summary>
    private void BuildCartColumns()
    {
        var headers = new[] { "#", "ITEM NAME", "UPC", "F", "W", "QTY", "PRICE", "TOTAL", "T" };
        for (var i = 0; i < headers.Length; i++)
        {
            // Price and total are right-aligned with wider side margins, so digits line up.
            var rightAligned = i is 6 or 7;
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // The text takes its colour from the enclosing DataGridRow, so row-level foreground
            // styling reaches every cell.
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)
            }));
            // The line's text decoration comes from CartRemovedDecorationConverter applied to the
            // Calculated line.
            style.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, new Binding("Calculated")
            {
                Converter = new CartRemovedDecorationConverter()
            }));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,
                rightAligned ? TextAlignment.Right : TextAlignment.Left));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty,
                new Thickness(rightAligned ? 5 : 2, 0, rightAligned ? 5 : 2, 0)));
            if (i == 1)
            {
                // The item name column uses a CartDescriptionCell instead of a plain TextBlock,
                // fed by the line, the sale projection, a regular-price detail and the row's Tree.
                var visuals = new FrameworkElementFactory(typeof(CartDescriptionCell));
                visuals.SetBinding(CartDescriptionCell.LineProperty, new Binding("Calculated"));
                visuals.SetBinding(CartDescriptionCell.ProjectionProperty, new Binding
                {
                    Source = this,
                    Path = new PropertyPath(SaleProjectionProperty)
                });
                // The detail uses a MultiBinding over both the line and the projection, so it is
                // recomputed when either changes.
                var regularDetail = new MultiBinding
                {
                    Converter = new CartRegularDetailProjection(this)
                };
                regularDetail.Bindings.Add(new Binding("Calculated"));
                regularDetail.Bindings.Add(new Binding
                {
                    Source = this,
                    Path = new PropertyPath(SaleProjectionProperty)
                });
                visuals.SetBinding(CartDescriptionCell.RegularLineProperty, regularDetail);
                // Tree is read from the enclosing CartSwipeRow, so the cell only gets it when
                // hosted inside that row type.
                visuals.SetBinding(CartDescriptionCell.TreeProperty, new Binding("Tree")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(CartSwipeRow), 1)
                });
                visuals.SetBinding(Control.ForegroundProperty, new Binding("Foreground")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)
                });
                visuals.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
                _cartGrid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = headers[i],
                    CellTemplate = new DataTemplate { VisualTree = visuals },
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                    MinWidth = 0
                });
                // This skips the text-column creation below, because the template column has
                // already been added.
                continue;
            }
            // Column 0 shows the row's AlternationIndex through CartOrdinalConverter. This only
            // counts rows because AlternationCount is set to int.MaxValue below; a smaller count
            // would make the numbers cycle.
            BindingBase binding = i == 0
                ? new Binding
                {
                    Path = new PropertyPath("(0)", ItemsControl.AlternationIndexProperty),
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1),
                    Converter = new CartOrdinalConverter()
                }
                : new Binding("Calculated") { Converter = new CartCellConverter(i) };
            // Price and total replace the single-value binding with one that also depends on the
            // sale projection.
            if (i is 6 or 7)
                binding = new MultiBinding
                {
                    Converter = new CartAmountProjection(this, i),
                    Bindings = { new Binding("Calculated"), new Binding { Source = this, Path = new PropertyPath(SaleProjectionProperty) } }
                };
            _cartGrid.Columns.Add(new DataGridTextColumn
            {
                Header = headers[i],
                Binding = binding,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 0,
                ElementStyle = style
            });
        }
        // The headers of columns 1, 5, 6 and 7 get a wrapping template, on a style based on the
        // app's default header style. Stretch content lets the text alignment span the full header
        // width.
        foreach (var i in new[] { 1, 5, 6, 7 })
        {
            var headerStyle = new Style(typeof(DataGridColumnHeader), (Style)FindResource(typeof(DataGridColumnHeader)))
            { Setters = { new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) } };
            var visuals = new FrameworkElementFactory(typeof(TextBlock));
            // A Binding with no path binds to the header value itself, which is the header string.
            visuals.SetBinding(TextBlock.TextProperty, new Binding());
            visuals.SetValue(TextBlock.TextAlignmentProperty, i is 1 or 5 ? TextAlignment.Left : TextAlignment.Right);
            visuals.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            _cartGrid.Columns[i].HeaderStyle = headerStyle;
            _cartGrid.Columns[i].HeaderTemplate = new DataTemplate { VisualTree = visuals };
        }
        _cartGrid.MinColumnWidth = 0;
        // int.MaxValue gives every row a distinct alternation index for the ordinal column.
        _cartGrid.AlternationCount = int.MaxValue;
        var cellStyle = new Style(typeof(DataGridCell));
        cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 0)));
        // A DynamicResourceExtension keeps the cell borders following the current Edge brush when
        // resources change.
        cellStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Edge")));
        cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, WpfBrushes.Transparent));
        cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)
        }));
        cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 0, 5, 0)));
        _cartGrid.CellStyle = cellStyle;
        _cartGrid.GridLinesVisibility = DataGridGridLinesVisibility.Vertical;
        _cartGrid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "Edge");
        _cartGrid.SetResourceReference(Control.BorderBrushProperty, "Edge");
        _cartGrid.BorderThickness = new Thickness(0);
        _cartGrid.CanUserReorderColumns = false;
        _cartGrid.CanUserResizeColumns = false;
        _cartGrid.CanUserSortColumns = false;
        _cartGrid.CanUserResizeRows = false;
        // Horizontal scrolling is disabled so the star-sized columns must fit the grid's width.
        ScrollViewer.SetHorizontalScrollBarVisibility(_cartGrid, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_cartGrid, ScrollBarVisibility.Visible);
        // Recycling reuses row containers while scrolling instead of creating new ones.
        VirtualizingPanel.SetVirtualizationMode(_cartGrid, VirtualizationMode.Recycling);
        // Interactions are set up after the columns exist.
        InitializeCartInteractions();
    }
    /// <summary>
    /// The sale the cart's amounts were last quoted for; the description and amount cells bind to
    /// it, so a new quote redraws them even when a line itself is unchanged.
    /// </summary>
    private static readonly DependencyProperty SaleProjectionProperty = DependencyProperty.Register(
        "SaleProjection", typeof(SaleSnapshot), typeof(MainWindow), new PropertyMetadata(null));

    /// <summary>
    /// Returns at once while other work or a modal is active or the cart is not ready. The captured
    /// _original detects the sale being replaced while cards are open.
    /// </summary>
    private async void ShowLoyaltyMember()
    {
        if (_working || _modal || !_cart.Ready) return;
        var original = _original;
        CompletedSale completion = null;
        await RunSaleCommand(async () =>
        {
            _cart.RequireEditable();
            // The loop reopens the action card after a member is saved, so the user sees the
            // updated member and balance.
            while (original == _original && !_closing)
            {
                var snapshot = _cart.Current;
                var action = await ChooseLoyaltyAction(snapshot);
                if (action == NativeLoyaltyAction.Close) return;
                // The sale id and revision are compared against the snapshot the card showed,
                // because the sale may have changed while the card was open.
                if (original != _original || _closing ||
                    snapshot.Header.SaleId != _cart.Current.Header.SaleId ||
                    snapshot.Header.Revision != _cart.Current.Header.Revision)
                    throw new SaleConflictException("The sale changed. Reopen Point Reward.");
                if (action == NativeLoyaltyAction.Remove)
                {
                    await _cart.RemoveLoyaltyAsync(snapshot.Header.SaleId, snapshot.Header.Revision);
                    Notice("Loyalty member removed from this sale.");
                    return;
                }
                if (action == NativeLoyaltyAction.Redeem)
                {
                    completion = await _cart.RedeemRewardsAsync(snapshot.Header.SaleId, snapshot.Header.Revision);
                    return;
                }
                // Only an authorization cancellation with exactly this message returns to the
                // action card. Any other exception leaves the delegate.
                try { await _cart.RequireAuthorizationAsync(PosOperation.FindLoyalty); }
                catch (OperationCanceledException ex) when (ex.Message == "Authorization canceled. The sale was not changed.")
                { continue; }
                // The same check runs again, because authorization is another await in which the
                // sale could change.
                if (original != _original || _closing ||
                    snapshot.Header.SaleId != _cart.Current.Header.SaleId ||
                    snapshot.Header.Revision != _cart.Current.Header.Revision)
                    throw new SaleConflictException("The sale changed. Reopen Point Reward.");
                var choice = await ChooseLoyaltyMember();
                if (choice == null) continue;
                // Here only a replaced sale or a closing window is checked, and either one ends
                // the flow quietly.
                if (original != _original || _closing) return;
                await _cart.SelectLoyaltyAsync(choice.Search, choice.Member);
                Notice("Loyalty member saved with this sale.");
            }
        }, true, false);
        // Completion is handed on only after RunSaleCommand has returned, and only when a
        // redemption produced one.
        if (completion != null) Complete(completion);
    }
    /// <summary>
    /// Searches loyalty members by name, phone or card and completes with the chosen member and
    /// the search it came from, or null when the card is closed.
    /// </summary>
    private Task<LoyaltyChoice?> ChooseLoyaltyMember()
    {
        // RunContinuationsAsynchronously keeps the awaiting loyalty loop from running inside the
        // button handler or the close callback that completes the task.
        var answer = new TaskCompletionSource<LoyaltyChoice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The linked source stops an in-flight search when the window lifetime ends or the card
        // closes.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // result holds the latest search response. It is cleared at the start of every search, so
        // Choose cannot pair an older search with a newer list.
        PracticeLoyaltySearch? result = null;
        var busy = false;
        var closed = false;
        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(Ui.Text("Find loyalty member", 26, true, "Ink"));
        var query = new TextBox { FontSize = 20, MinHeight = 46, MaxLength = 60, Margin = new Thickness(0, 12, 0, 8) };
        PaintEditor(query);
        body.Children.Add(query);
        var message = Ui.Text("Enter a name, phone or card and press Search.", 15, false, "Muted");
        message.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(message);
        var list = new ListBox { Height = 320, Margin = new Thickness(0, 8, 0, 8) };
        body.Children.Add(list);
        var buttons = Ui.Grid("52", "*,*,*", 8);
        Button search = null!, choose = null!;
        // close is a no-op until ShowEmbeddedCard returns the real closer.
        Action close = () => { };
        void Update()
        {
            search.IsEnabled = query.IsEnabled = !busy && !closed;
            // Choose needs a finished search and a selected item that carries a LoyaltyMember tag.
            choose.IsEnabled = !busy && !closed && result is not null && list.SelectedItem is ListBoxItem { Tag: LoyaltyMember };
        }
        async void Search()
        {
            if (busy || closed) return;
            var text = query.Text.Trim();
            list.Items.Clear();
            result = null;
            // An empty query only shows the prompt again, without a search.
            if (text.Length == 0) { message.Text = "Enter a name, phone or card and press Search."; Update(); query.Focus(); return; }
            busy = true; Update(); message.Text = "Searching…";
            try
            {
                var found = await _cart.FindLoyaltyAsync(text, lifetime.Token);
                // Results that arrive after the card closed are dropped.
                if (closed) return;
                result = found;
                foreach (var member in found.Members)
                    list.Items.Add(new ListBoxItem { Tag = member, Padding = new Thickness(8),
                        Content = member.Name + "\n#" + member.Id.ToString(CultureInfo.InvariantCulture) + " · " + member.Phone + " · " + member.Card });
                message.Text = found.Members.Count == 0 ? "No loyalty members match." : "Choose the member for this sale.";
            }
            catch (OperationCanceledException) when (closed) { return; }
            catch (Exception error) { if (!closed) message.Text = OblaRo.App.UserFacingMessages.Text(error.Message); }
            finally { busy = false; if (!closed) Update(); }
        }
        void Choose()
        {
            // TrySetResult succeeds once, so only the first choice closes the card. The later
            // TrySetResult(null) in the close callback then does nothing.
            if (!busy && result is not null && list.SelectedItem is ListBoxItem { Tag: LoyaltyMember member }
                && answer.TrySetResult(new LoyaltyChoice(result, member))) close();
        }
        search = Ui.Button("Search", Search, "blue", null, 17);
        choose = Ui.Button("Choose", Choose, "green", null, 17);
        Ui.Put(buttons, search, 0, 0);
        Ui.Put(buttons, choose, 0, 1);
        Ui.Put(buttons, Ui.Button("Cancel", () => close(), "red", null, 17), 0, 2);
        body.Children.Add(buttons);
        list.SelectionChanged += (_, _) => Update();
        list.MouseDoubleClick += (_, _) => Choose();
        query.PreviewKeyDown += (_, e) =>
        {
            // Enter is marked handled and starts a search. Key repeats are ignored, so holding
            // Enter does not queue more searches.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            if (!e.IsRepeat) Search();
        };
        // On close the search is cancelled and disposed, and the task completes with null if no
        // member was chosen.
        close = ShowEmbeddedCard(body, 640, () =>
        {
            closed = true;
            lifetime.Cancel();
            lifetime.Dispose();
            answer.TrySetResult(null);
        });
        Update();
        query.Focus();
        return answer.Task;
    }

    /// <summary>
    /// Shows the Point Reward card for the snapshot and completes with the button pressed. Closing
    /// the card any other way yields Close.
    /// </summary>
    private Task<NativeLoyaltyAction> ChooseLoyaltyAction(SaleSnapshot sale)
    {
        var answer = new TaskCompletionSource<NativeLoyaltyAction>(TaskCreationOptions.RunContinuationsAsynchronously);
        var selected = sale.Header.Loyalty;
        // applied is the amount already redeemed on this sale, and it gates the Find, Redeem and
        // Remove buttons.
        var applied = PosLoyalty.Redeemed(sale);
        var body = new StackPanel { Margin = new Thickness(25) };
        // One wrapped line of the card.
        static void T(Panel panel, string text, double size, bool bold, string resource)
        {
            var block = Ui.Text(text, size, bold, resource);
            block.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(block);
        }
        T(body, "Point Reward", 28, true, "Ink");
        T(body, selected?.Member.Name ?? "Choose a loyalty member", 25, true, "Ink");
        if (selected != null)
        {
            T(body, $"Member #{selected.Member.Id}  ·  {selected.Member.Phone}\nCard: {selected.Member.Card}", 17, false, "Muted");
            T(body, "Available rewards", 16, false, "Muted");
            // The shown balance subtracts what is already applied, with a floor of zero. A balance
            // of 12.50 with 5 applied shows 7.50; with 15 applied it shows 0.
            T(body, selected.ObservedBalance is { } balance
                ? Ui.Money(Math.Max(0m, balance - applied)) : "Balance unavailable", 35, true, "Ink");
            T(body, "Checked " + selected.CheckedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt",
                CultureInfo.InvariantCulture), 14, false, "Muted");
            T(body, "Estimated rewards to earn: " + Ui.Money(PosLoyalty.ReceiptCredit(sale)), 19, true, "Ink");
            if (applied > 0) T(body, "Applied to this sale: " + Ui.Money(applied), 17, false, "Muted");
        }
        else
            T(body, "Search by name, 10-digit phone number or 12-digit loyalty card.", 19, false, "Muted");
        Action close = () => { };
        // The result is set before the card closes, so the close callback's TrySetResult(Close)
        // cannot override the chosen action.
        void Close(NativeLoyaltyAction action) { answer.TrySetResult(action); close(); }
        var find = Ui.Button(selected == null ? "Find Member" : "Change Member", () => Close(NativeLoyaltyAction.Find), "blue", null, 19);
        find.Height = 58;
        // Changing the member is disabled once rewards are applied to the sale, and so are Redeem
        // and Remove below.
        find.IsEnabled = applied == 0;
        find.Margin = new Thickness(0, 0, 0, 18);
        body.Children.Add(find);
        if (selected != null)
        {
            var redeemable = PosLoyalty.Redeemable(sale);
            var redeem = Ui.Button(redeemable > 0 ? "Redeem " + Ui.Money(redeemable) : "No rewards available",
                () => Close(NativeLoyaltyAction.Redeem), "green", null, 18);
            redeem.Height = 55;
            redeem.IsEnabled = redeemable > 0 && applied == 0;
            redeem.Margin = new Thickness(0, 0, 0, 18);
            body.Children.Add(redeem);
        }
        if (selected != null)
        {
            var remove = Ui.Button("Remove from this sale", () => Close(NativeLoyaltyAction.Remove), "red", null, 18);
            remove.Height = 55;
            remove.IsEnabled = applied == 0;
            remove.Margin = new Thickness(0, 0, 0, 18);
            body.Children.Add(remove);
        }
        var cancel = Ui.Button("Close", () => Close(NativeLoyaltyAction.Close), "slate", null, 19);
        cancel.Height = 55;
        body.Children.Add(cancel);
        close = ShowEmbeddedCard(body, 600, () => answer.TrySetResult(NativeLoyaltyAction.Close), true, null, null);
        // The focus starts on Close, so a stray Enter does not change the sale.
        cancel.Focus();
        return answer.Task;
    }
}
