/*
 * Drives a self-service ordering kiosk as a set of full-screen pages inside Viewport, switching
 * between them with ShowPage, which hides every other page, reapplies the layout and restarts the
 * idle timer. The host pushes data in through LoadCategories, LoadProducts, LoadCatalog, BindSale,
 * SetNetwork and SetBusy, and hears about customer actions through the *Requested events. Handlers
 * that change the sale go through Run, which shows the busy layer, ignores new work while busy and
 * turns exceptions into a notice. Fields cached by BindSale hold the due amounts and tip base, and
 * the tip, payment and pinpad labels reuse them together with the selected tip. One dispatcher
 * timer returns the kiosk to the screensaver after idle minutes, and another counts down the
 * completion page before a new order starts.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

public sealed partial class KioskShell:UserControl,System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// _busy is set only by SetBusy and gates Run, the idle return and swipes. _portrait is
    /// recomputed by ApplyOrientation. _reducedMotion is set by Open and turns off the slide and
    /// pulse animations.
    /// </summary>
    private bool _busy,_portrait,_reducedMotion;
    /// <summary>
    /// The page now shown. Idle return, Enter handling, swipe targets and the floating order button
    /// all compare against it.
    /// </summary>
    private FrameworkElement? _current;
    /// <summary>
    /// Absolute amounts cached by the last BindSale, plus the customer's tip. Labels add
    /// _selectedTip to a due, e.g. a card due of 20.00 plus a tip of 2.70 shows 22.70.
    /// </summary>
    private decimal _tipBase,_selectedTip,_cashDue,_cardDue,_taxDue;
    /// <summary>
    /// Seconds left on the completion page. It starts at 60 and drops by one on each completion
    /// tick.
    /// </summary>
    private int _completionSeconds;
    /// <summary>
    /// Callback set by the host while a card payment runs; it returns true when cancelling was
    /// accepted. SetBusy(false) clears it.
    /// </summary>
    private Func<bool>? _paymentCancel;

    /// <summary>
    /// When true, choosing dine-in or take-out goes to the order-name page before the menu.
    /// </summary>
    public bool AskOrderName { get; set; }

    public ObservableCollection<KioskCategoryItem> Categories { get; } = new();

    public ObservableCollection<KioskProductItem> Products { get; } = new();
    public ObservableCollection<KioskProductItem> SearchResults { get; } = new();
    public ObservableCollection<KioskCatalogGroup> CatalogGroups { get; } = new();

    /// <summary>
    /// Full list from the last LoadProducts call; FilterSearch copies matches from it into
    /// SearchResults.
    /// </summary>
    private IReadOnlyList<KioskProductItem> _allProducts = Array.Empty<KioskProductItem>();

    public ObservableCollection<KioskCartItem> Cart { get; } = new();
    /// <summary>
    /// Fires after a minute without input. Key, mouse, wheel and touch preview events restart it,
    /// but only while the control is visible.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _idleTimer=new()
    {
        Interval=TimeSpan.FromMinutes(1)
    };

    /// <summary>
    /// One-second tick that drives the completion countdown.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _completionTimer=new()
    {
        Interval=TimeSpan.FromSeconds(1)
    };

    public KioskShell()
    {
        InitializeComponent();
        // XAML bindings resolve against this control's public collections.
        DataContext=this;
        // The screensaver counts as the starting page before Open shows it.
        _current=ScreensaverPage;
        SizeChanged+=delegate { ApplyOrientation(); };
        PreviewKeyDown+=OnKeyDown;
        // Preview events arrive before child controls handle them, so a tap anywhere counts as
        // activity.
        PreviewMouseDown+=delegate{RestartIdleTimer();};
        PreviewMouseWheel+=delegate{RestartIdleTimer();};
        PreviewTouchDown+=delegate{RestartIdleTimer();};
        _idleTimer.Tick+=delegate{ShowScreensaverAfterIdle();};
        _completionTimer.Tick+=delegate{CompletionTick();};
        // Only translation is tracked, measured against Viewport, so OnManipulationCompleted can
        // read the horizontal swipe distance.
        ManipulationStarting+=(_,e)=>
        {
            e.Mode=ManipulationModes.Translate;
            e.ManipulationContainer=Viewport;
        };
        // handledEventsToo is true, so a swipe still completes when a child control has already
        // marked the event handled.
        AddHandler(ManipulationCompletedEvent,new EventHandler<ManipulationCompletedEventArgs>(OnManipulationCompleted),true);
    }

    /// <summary>
    /// Shows the kiosk on the screensaver with no animation (direction 0). It takes keyboard focus
    /// so OnKeyDown receives keys.
    /// </summary>
    public void Open(bool reduceMotion=false)
    {
        _reducedMotion=reduceMotion;
        Visibility=Visibility.Visible;
        ShowPage(ScreensaverPage,0);
        RestartIdleTimer();
        Focus();
    }

    /// <summary>
    /// Stops both timers, so no idle return or countdown fires while the kiosk is hidden.
    /// SetBusy(false) also drops any payment cancel callback.
    /// </summary>
    public void CloseKiosk()
    {
        _idleTimer.Stop();
        _completionTimer.Stop();
        Visibility=Visibility.Collapsed;
        SetBusy(false);
    }

    /// <summary>
    /// Refills the existing collection in place, so bound controls keep the same instance.
    /// </summary>
    public void LoadCategories(IEnumerable<KioskCategoryItem> values)
    {
        Categories.Clear();
        foreach(var item in values)Categories.Add(item);
        OnPropertyChanged(nameof(Categories));
    }

    /// <summary>
    /// values is read once into an array that feeds both Products and _allProducts. FilterSearch
    /// then runs again so the search results follow the new list with whatever query is already
    /// typed.
    /// </summary>
    public void LoadProducts(IEnumerable<KioskProductItem> values,string title="All items")
    {
        var items=values.ToArray();
        _allProducts=items;
        Products.Clear();
        foreach(var item in items)Products.Add(item);
        CategoryTitle.Text=title;
        CategorySubtitle.Text=items.Length==0
            ?"No available items in this category."
            :"Choose an item to add it to your order.";

        FilterSearch();
    }

    /// <summary>
    /// Adds one group per category that has a non-empty product list under its Id, in the order the
    /// categories arrive. Categories with no entry or an empty list are skipped.
    /// </summary>
    public void LoadCatalog(
    IEnumerable<KioskCategoryItem> categories,
    IReadOnlyDictionary<int,List<KioskProductItem>> products)
    {
    CatalogGroups.Clear();
    foreach(var category in categories)
    {
        if(products.TryGetValue(category.Id,out var items) && items.Count>0)
        CatalogGroups.Add(
            new KioskCatalogGroup(
                category.Id,
                category.Name,
                items));
    }
    // If no category matched, products under key 0 are shown as one "MENU" group. If that entry is
    // missing or empty too, the catalog stays empty.
    if(CatalogGroups.Count==0 &&
    products.TryGetValue(0,out var fallback) &&
    fallback.Count>0)
    {
        CatalogGroups.Add(
            new KioskCatalogGroup(0,"MENU",fallback));
    }
    OnPropertyChanged(nameof(CatalogGroups));
    }

    /// <summary>
    /// Rebuilds the cart and every total from a sale snapshot. Call it after each sale change so
    /// the cached dues and tip base match the sale.
    /// </summary>
    public void BindSale(SaleSnapshot sale, IEnumerable<PreviewLine> lines)
    {
        Cart.Clear();
        // Lines with a non-empty ModifierParentId belong under another line, so the cart lists
        // only top-level lines.
        foreach(var line in lines.Where(x=>x.Calculated.ModifierParentId==Guid.Empty))
        {
            Cart.Add(new KioskCartItem
            {
                Source=line
            });

        }
        // Totals are taken from the sale's own lines, not the preview lines. Absolute values are
        // shown, so a negative total appears without a minus sign.
        var totals=Pos01Calculator.UnpaidTotals(
            sale.Lines);
        var total=Math.Abs(totals.Total);
        TotalText.Text=total.ToString("$0.00");
        CheckoutSubtotal.Text=Math.Abs(totals.Subtotal).ToString("$0.00");
        CheckoutTax.Text=Math.Abs(totals.Tax).ToString("$0.00");
        CheckoutTotal.Text=total.ToString("$0.00");
        // Cash and card dues are cached separately, and the tip and payment pages add _selectedTip
        // to each.
        _cashDue=Math.Abs(DualPricing.Due(sale,TenderKind.Cash));
        _cardDue=Math.Abs(DualPricing.Due(sale,TenderKind.Credit));
        _tipBase=SaleTips.Base(sale);
        _taxDue=Math.Abs(totals.Tax);
        UpdateTipPresentation(totals);
        CheckoutButton.IsEnabled=Cart.Count>0;
        EmptyCart.Visibility=Cart.Count==0
            ?Visibility.Visible:Visibility.Collapsed;
        // Counts quantities, not lines: two lines of 2 and 1 give "3 items", and exactly 1 gives
        // the singular "item".
        var itemCount=Cart.Sum(x=>x.Quantity);
        FloatingOrder.Content=$"▣  View order  ·  {itemCount:0.##} item{(itemCount==1?"":"s")}  ·  {total:$0.00}";
        SetServiceButtons(sale.Header.Service);
        OnPropertyChanged(nameof(Cart));
    }
    

    public void SetNetwork(bool connected,string? detail=null)
    {
        NetworkText.Text=connected
            ?"● Connected"
            :"● Offline";

        // The detail is appended after a separator only when it has visible text.
        if(!string.IsNullOrWhiteSpace(detail))
            NetworkText.Text+=" · "+detail;

        // The hex string is parsed into a new brush on every call, with one colour for connected
        // and another for offline.
        NetworkText.Foreground=
            new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(
                connected?"#087A55":"#A94442"));
    }

    public void ShowStaffMenu()
    {
    ShowPage(StaffPage,1);
    }

    /// <summary>
    /// The message chooses the panel. If it contains terminal, PINPAD, card or payment, in any
    /// case, the pinpad panel with card due plus tip is shown. Otherwise the general panel is
    /// shown. Pay's "…card terminal…" message matches; "Saving your cash order…" does not.
    /// </summary>
    public void SetBusy(bool value,string message="Preparing your order…")
    {
        _busy=value;
        BusyText.Text=message;
        PinpadStatus.Text=message;
        var pinpad=value && (
            message.Contains("terminal",StringComparison.OrdinalIgnoreCase) ||
            message.Contains("PINPAD",StringComparison.OrdinalIgnoreCase) ||
            message.Contains("card",StringComparison.OrdinalIgnoreCase) ||
            message.Contains("payment",StringComparison.OrdinalIgnoreCase));
        GeneralBusyPanel.Visibility=pinpad?Visibility.Collapsed:Visibility.Visible;
        PinpadBusyPanel.Visibility=pinpad?Visibility.Visible:Visibility.Collapsed;
        PinpadDue.Text=(_cardDue+_selectedTip).ToString("$0.00");
        BusyLayer.Visibility=value
            ?Visibility.Visible
            :Visibility.Collapsed;
        // Hiding clears the payment cancel callback. A host must therefore call SetPaymentCancel
        // after SetBusy(true) for the pinpad Cancel button to work.
        if(value)BusyLayer.IsEnabled=true;
        else SetPaymentCancel(null);
    }

    /// <summary>
    /// Passing null disables the pinpad Cancel button.
    /// </summary>
    public void SetPaymentCancel(Func<bool>? cancel)
    {
        _paymentCancel=cancel;
        PinpadCancelButton.IsEnabled=cancel is not null;
    }

    /// <summary>
    /// ShowPage skips NoticeLayer, so the notice stays over whatever page is current until
    /// NoticeOk_Click hides it.
    /// </summary>
    public void ShowNotice(string message)
    {
        NoticeText.Text=message;
        NoticeLayer.Visibility=Visibility.Visible;
        NoticeLayer.IsEnabled=true;
    }

    /// <summary>
    /// The order number comes from the first "Order &lt;digits&gt;" in the message, e.g. "Order 42
    /// is ready" shows 42. With no match, a check mark is shown instead.
    /// </summary>
    public async Task ShowCompletedAsync(string message)
    {
        CompletionText.Text=message;
        SetBusy(false);
        var orderNumber=System.Text.RegularExpressions.Regex.Match(
            message,
            @"\bOrder\s+(\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase|
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // A message that mentions cashier or saved shows the unpaid badge.
        var unpaid=message.Contains("cashier",StringComparison.OrdinalIgnoreCase)
            ||message.Contains("saved",StringComparison.OrdinalIgnoreCase);
        CompletionOrderNumber.Text=orderNumber.Success? orderNumber.Groups[1].Value : "✓";
        UnpaidBadge.Visibility=unpaid?Visibility.Visible:Visibility.Collapsed;
        _completionSeconds=60;
        CompletionCountdown.Text="Returning to the start in 60s";
        // Stopping before starting resets the tick phase, so the first decrement comes a full
        // second after the page appears.
        _completionTimer.Stop();
        _completionTimer.Start();
        ShowPage(CompletionPage,1);
        // Nothing here is asynchronous; the method returns a completed task.
        await Task.CompletedTask;
    }

    private void CompletionTick()
    {
        // Pre-decrement: the first tick shows 59s, and the 60th reaches 0, stops the timer and
        // starts a new order.
        if(--_completionSeconds<=0)
        {
        _completionTimer.Stop();
        // The task is discarded; Run inside BeginNewOrderFromCompletion catches failures and shows
        // them as a notice.
        _=BeginNewOrderFromCompletion();
        return;
        }
        CompletionCountdown.Text=$"Returning to the start in {_completionSeconds}s";
    }

    /// <summary>
    /// Runs the host's new-order handler under the busy overlay, then resets the tip and goes back
    /// to the screensaver. If the handler throws, the page and tip stay as they were.
    /// </summary>
    private async Task BeginNewOrderFromCompletion()
    {
        await Run(async ()=>
        {
            if(NewOrderRequested is not null)await NewOrderRequested();
            _selectedTip=0;
            ShowPage(ScreensaverPage,-1);
        },"Starting a new order…");
    }

    private void ApplyOrientation()
    {
        // Portrait means height above 1.12 times width. For example, 1080x1920 is portrait because
        // 1920 > 1209.6, and 1080x1200 is not because 1200 < 1209.6.
        _portrait=ActualHeight>ActualWidth*1.12;
        CategoryColumn.Width=new GridLength(1,GridUnitType.Star);
        OrderColumn.Width=new GridLength(0);
        // The side order panel is collapsed in both orientations. The floating order button shows
        // only on the menu page, with a width kept between 320 and 560.
        OrderPanel.Visibility=Visibility.Collapsed;
        // This depends on _current, so ShowPage must update _current before calling here.
        FloatingOrder.Visibility=_current==MenuPage?Visibility.Visible:Visibility.Collapsed;
        FloatingOrder.Width=Math.Min(560,Math.Max(320,ActualWidth-40));
        if(_portrait)
        {
            // In portrait, the summary card moves below the items card in one column, and the
            // items card is capped at the larger of 420 or 48% of the height.
            CheckoutItemsColumn.Width=new GridLength(1,GridUnitType.Star);
            CheckoutSummaryColumn.Width=new GridLength(0);
            CheckoutSecondRow.Height=GridLength.Auto;
            Grid.SetColumn(CheckoutSummaryCard,0);
            Grid.SetRow(CheckoutSummaryCard,1);
            CheckoutSummaryCard.Margin=new Thickness(0,20,0,0);
            CheckoutItemsCard.MaxHeight=Math.Max(420,ActualHeight*.48);
        }
        else
        {
            // In landscape, the summary gets its own column sized at 28% of the width, clamped to
            // 360..460. A width of 1920 gives 537.6, which is clamped to 460.
            CheckoutItemsColumn.Width=new GridLength(1,GridUnitType.Star);
            CheckoutSummaryColumn.Width=new GridLength(Math.Clamp(ActualWidth*.28,360,460));
            CheckoutSecondRow.Height=new GridLength(0);
            Grid.SetColumn(CheckoutSummaryCard,1);
            Grid.SetRow(CheckoutSummaryCard,0);
            CheckoutSummaryCard.Margin=new Thickness(24,0,0,0);
            CheckoutItemsCard.MaxHeight=double.PositiveInfinity;
        }

    }

    /// <summary>
    /// Refreshes every tip and payment label from the cached dues and _selectedTip. The preset
    /// amounts are 10, 15 and 18 percent of _tipBase, each passed to Pos01Calculator.Numeric with
    /// 2.
    /// </summary>
    private void UpdateTipPresentation(SaleTotals totals)
    {
    // Returns early until the named XAML elements exist.
    if(TipSubtitle is null)return;
    TipSubtitle.Text=$"Subtotal before tax: {_tipBase:$0.00}. Your choice applies to Cash or card.";
    TipTenAmount.Text=Pos01Calculator.Numeric(_tipBase*.10m,2).ToString("$0.00");
    TipFifteenAmount.Text=Pos01Calculator.Numeric(_tipBase*.15m,2).ToString("$0.00");
    TipEighteenAmount.Text=Pos01Calculator.Numeric(_tipBase*.18m,2).ToString("$0.00");
    SelectedTipText.Text=_selectedTip.ToString("$0.00");
    PaymentCashTotal.Text=(_cashDue+_selectedTip).ToString("$0.00");
    PaymentCardTotal.Text=(_cardDue+_selectedTip).ToString("$0.00");
    CardSubtotal.Text=_cardDue.ToString("$0.00");
    CardTax.Text=_taxDue.ToString("$0.00");
    CardTip.Text=_selectedTip.ToString("$0.00");
    var cardTotal=_cardDue+_selectedTip;
    CardTotalDue.Text=cardTotal.ToString("$0.00");
    CardPayButton.Content=$"▭  Pay {cardTotal:$0.00}";
    }

private void RestartIdleTimer()
{
    // Does nothing while hidden, so input events or page switches after CloseKiosk do not re-arm
    // the idle timer.
    if(Visibility!=Visibility.Visible)
        return;
    _idleTimer.Stop();
    _idleTimer.Start();
}

private void ShowScreensaverAfterIdle()
{
    _idleTimer.Stop();
    // Returns to the screensaver only when no work is running, the cart is empty, no notice is
    // open and the screensaver is not already showing. A non-empty cart keeps the current page.
    if(!_busy && Cart.Count==0 && NoticeLayer.Visibility!=Visibility.Visible && _current!=ScreensaverPage)
        ShowPage(ScreensaverPage,-1);
    // Re-arming means the check repeats every minute while the kiosk is visible.
    RestartIdleTimer();
}

    /// <summary>
    /// Makes page the only visible child of Viewport, leaving the BusyLayer and NoticeLayer grids
    /// alone. Direction 1 slides in from the right, -1 slides in from the left, and 0 switches
    /// without animation.
    /// </summary>
    private void ShowPage(FrameworkElement page,int direction)
    {
        foreach(var child in Viewport.Children.OfType<FrameworkElement>()
            .Where(x=>x is not Grid g || (g.Name!="BusyLayer" && g.Name!="NoticeLayer")))
            child.Visibility=ReferenceEquals(child,page)
                ?Visibility.Visible
                :Visibility.Collapsed;
        _current=page;
        ApplyOrientation();
        RestartIdleTimer();
        if(_reducedMotion || direction==0)return;

        // The page starts 64 px off and at 0.88 opacity. It eases into place over 260 ms while the
        // opacity reaches 1 in 180 ms.
        var translate=new TranslateTransform(direction*64,0);
        page.RenderTransform=translate;
        page.Opacity=.88;
        var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
        var motion=new DoubleAnimation(direction*64,0,TimeSpan.FromMilliseconds(260))
        {
            EasingFunction=ease
        };
        var opacity=new DoubleAnimation(.88,1,TimeSpan.FromMilliseconds(180))
        {
            EasingFunction=ease
        };
        // Once the slide ends, the identity transform replaces the animated one.
        motion.Completed+=delegate{page.RenderTransform=Transform.Identity;};
        translate.BeginAnimation(TranslateTransform.XProperty,motion);
        page.BeginAnimation(OpacityProperty,opacity);
    }

    private void TouchToStart_Click(object sender,RoutedEventArgs e)
=>ShowPage(DiningPage,1);

    /// <summary>
    /// Wraps every host request. A call made while _busy is ignored, so double taps do not send
    /// duplicate requests. Exceptions become a notice through UserFacingMessages. The finally block
    /// hides the overlay, which also clears the payment cancel callback.
    /// </summary>
    private async Task Run(Func<Task> action,string message)
    {
        if(_busy) return;
        SetBusy(true,message);
        try
        {
            await action();
        }
        catch(Exception ex)
        {
            ShowNotice(UserFacingMessages.Text(ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Category_Click(object sender,RoutedEventArgs e)
    {
        // Scrolls the matching catalog group into view when its container has been generated, then
        // raises CategoryRequested either way.
        if(sender is not RadioButton{Tag:KioskCategoryItem category})return;
        var group=CatalogGroups.FirstOrDefault(x=>x.Id==category.Id);
        if(group is not null &&
        CatalogGroupList.ItemContainerGenerator.ContainerFromItem(group) is FrameworkElement container)
        container.BringIntoView();
        CategoryRequested?.Invoke(category);
    }

    private void Product_Click(object sender,RoutedEventArgs e)
    {
        // Sends the product's chosen quantity with ProductRequested, then resets it to 1 and
        // pulses the order button. If the handler throws, the chosen quantity is kept.
        if(sender is Button{Tag:KioskProductItem product})
        {
            Run(async()=>
            {
                var quantity=product.Quantity;
                if(ProductRequested is not null)
                    await ProductRequested(product,quantity);
                product.Quantity=1;
                AnimateOrderWin();
            },"Adding item…");
        }
    }

    /// <summary>
    /// Pulses the floating order button to 105.5% and back within 360 ms. An existing
    /// ScaleTransform is reused, so repeated pulses animate the same object.
    /// </summary>
    private void AnimateOrderWin()
    {
        if(_reducedMotion)return;
        var scale=FloatingOrder.RenderTransform as ScaleTransform??new ScaleTransform(1,1);
        FloatingOrder.RenderTransformOrigin=new Point(.5,.5);
        FloatingOrder.RenderTransform=scale;
        var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimationUsingKeyFrames
        {
            KeyFrames=
            {
                new EasingDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.Zero)),
                new EasingDoubleKeyFrame(1.055,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130)))
                {
                    EasingFunction=ease
                },
                new EasingDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360)))
                {
                    EasingFunction=ease
                }
            }
        });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimationUsingKeyFrames
        {
            KeyFrames=
            {
                new EasingDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.Zero)),
                new EasingDoubleKeyFrame(1.055,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130)))
                {
                    EasingFunction=ease
                },
                new EasingDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360)))
                {
                    EasingFunction=ease
                }
            }
        });
    }

    private void ProductMinus_Click(object sender,RoutedEventArgs e)
    {
    // Marking the event handled stops the click from bubbling on to enclosing elements.
    if(sender is Button{Tag:KioskProductItem product})
        product.Quantity--;
    e.Handled=true;
    }

    private void ProductPlus_Click(object sender,RoutedEventArgs e)
    {
    if(sender is Button{Tag:KioskProductItem product})
        product.Quantity++;
    e.Handled=true;
    }

    /// <summary>
    /// Keeps category buttons square by matching height to width. The 1-pixel tolerance avoids
    /// resizing on tiny width changes.
    /// </summary>
    private void Category_SizeChanged(object sender,SizeChangedEventArgs e)
    {
    if(sender is RadioButton button
        && e.NewSize.Width>0
        && Math.Abs(button.Height-e.NewSize.Width)>1)
        button.Height=e.NewSize.Width;
    }

    private void Search_Click(object sender,RoutedEventArgs e)
    {
        // Focus goes to the box so typing or an on-screen keyboard can start at once.
        ShowPage(SearchPage,1);
        SearchBox.Focus();
    }

    private void SearchBack_Click(object sender,RoutedEventArgs e)
=>ShowPage(MenuPage,-1);

    private void SearchClear_Click(object sender,RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void SearchBox_TextChanged(object sender,TextChangedEventArgs e)
=>FilterSearch();

    /// <summary>
    /// Guards calls made before the named SearchBox element is assigned. An empty query lists the
    /// first 60 products. Otherwise Name is matched with the current culture and Code with ordinal
    /// comparison, both ignoring case, and at most 60 matches are kept.
    /// </summary>
    private void FilterSearch()
    {
        if(SearchBox is null)return;
        var query=SearchBox.Text.Trim();
        SearchResults.Clear();
        foreach(var item in _allProducts
            .Where(x=>query.Length==0
                || x.Name.Contains(query,StringComparison.CurrentCultureIgnoreCase)
                || x.Code.Contains(query,StringComparison.OrdinalIgnoreCase))
            .Take(60))
            SearchResults.Add(item);
        OnPropertyChanged(nameof(SearchResults));
    }

    private void Checkout_Click(object sender,RoutedEventArgs e)
=>ShowPage(CheckoutPage,1);

    private void FloatingOrder_Click(object sender,RoutedEventArgs e)
=>ShowPage(CheckoutPage,1);

    private void CheckoutBack_Click(object sender,RoutedEventArgs e)
=>ShowPage(MenuPage,-1);

    private void CheckoutContinue_Click(object sender,RoutedEventArgs e)
    {
    // Moving on to the tip page needs at least one cart line.
    if(Cart.Count>0)ShowPage(TipPage,1);
    }

    private void TipBack_Click(object sender,RoutedEventArgs e)
    {
    ShowPage(CheckoutPage,-1);
    }

    private void TipContinue_Click(object sender,RoutedEventArgs e)
    {
    ShowPage(PaymentPage,1);
    }

    private void PaymentBack_Click(object sender,RoutedEventArgs e)
    {
    ShowPage(TipPage,-1);
    }

    private void TipPercent_Click(object sender,RoutedEventArgs e)
    {
    // The button's Tag holds the percent as text, and a non-numeric Tag is ignored. Tag "15" on a
    // base of 40.00 gives 6.00 before Numeric.
    if(sender is not Button{Tag:string raw}||!int.TryParse(raw,out var percent))return;
    _selectedTip=Pos01Calculator.Numeric(_tipBase*percent/100m,2);
    UpdateTipPresentation(Pos01Calculator.UnpaidTotals([]));
    }

    private void NoTip_Click(object sender,RoutedEventArgs e)
    {
    _selectedTip=0;
    UpdateTipPresentation(Pos01Calculator.UnpaidTotals([]));
    }

    private void CustomTip_Click(object sender,RoutedEventArgs e)
    {
    // Opens the custom tip overlay filled with the current tip and fully selected, so typing
    // replaces it.
    CustomTipBox.Text=_selectedTip.ToString("0.00");
    CustomTipLayer.Visibility=Visibility.Visible;
    CustomTipBox.Focus();
    CustomTipBox.SelectAll();
    }

    private void CustomTipCancel_Click(object sender,RoutedEventArgs e)
    {
    CustomTipLayer.Visibility=Visibility.Collapsed;
    Focus();
    }

    private void CustomTipSave_Click(object sender,RoutedEventArgs e)
    {
    // Tries the current culture first and then invariant, both without thousands separators.
    // "5.50" parses under invariant, and "5,50" parses only where a comma is the decimal mark.
    if(!decimal.TryParse(CustomTipBox.Text,System.Globalization.NumberStyles.Number&~System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.CurrentCulture,out var tip) &&
        !decimal.TryParse(CustomTipBox.Text,System.Globalization.NumberStyles.Number&~System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.InvariantCulture,out tip))
    {
        CustomTipError.Text="Enter a valid amount.";
        return;
    }
    try
    {
        // SaleTips.Validate signals rejection by throwing; its message is shown inline and the
        // overlay stays open.
        SaleTips.Validate(tip);
        _selectedTip=tip;
        CustomTipError.Text="";
        CustomTipLayer.Visibility=Visibility.Collapsed;
        UpdateTipPresentation(Pos01Calculator.UnpaidTotals([]));
        Focus();
    }
    catch(Exception ex)
    {
        CustomTipError.Text=ex.Message;
    }
    }

    private void PinpadCancel_Click(object sender,RoutedEventArgs e)
    {
        // Only a true result from the host's callback disables the button and changes the status.
        // Otherwise nothing changes, so the customer can press Cancel again.
        if(_paymentCancel?.Invoke()==true)
        {
            PinpadCancelButton.IsEnabled=false;
            PinpadStatus.Text="Cancelling payment…";
        }
    }

    private void Plus_Click(object sender,RoutedEventArgs e)
    {
        // Asks the host for quantity plus one. The cart is not modified here; it changes when the
        // host calls BindSale again.
        if(sender is Button{Tag:KioskCartItem item})
            Run(()=>QuantityRequested?.Invoke(item,item.Quantity+1)??Task.CompletedTask,
                "Updating quantity…");
    }

    private void Minus_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button{Tag:KioskCartItem item})return;
        // At quantity 1 or below, minus removes the line rather than asking for quantity 0.
        if(item.Quantity<=1)
        {
            Run(()=>RemoveRequested?.Invoke(item)??Task.CompletedTask,
                "Removing item…");
        }
        else
        {
            Run(()=>QuantityRequested?.Invoke(item,item.Quantity-1)??Task.CompletedTask,
                "Updating quantity…");
        }
    }

    private void Remove_Click(object sender,RoutedEventArgs e)
    {
        if(sender is Button{Tag:KioskCartItem item})
            Run(()=>RemoveRequested?.Invoke(item)??Task.CompletedTask,
                "Removing item…");
    }

    private void Clear_Click(object sender,RoutedEventArgs e)
    {
        // Clearing an empty cart is skipped.
        if(Cart.Count>0)
            Run(()=>ClearRequested?.Invoke()??Task.CompletedTask,
                "Clearing order…");
    }

    private void DineIn_Click(object sender,RoutedEventArgs e)
    =>ChooseService(SaleService.ToStay);
    

    private void TakeOut_Click(object sender,RoutedEventArgs e)
    =>ChooseService(SaleService.ToGo);


    private void HeaderDineIn_Click(object sender,RoutedEventArgs e)
    =>ChangeHeaderService(SaleService.ToStay);

    private void HeaderTakeOut_Click(object sender,RoutedEventArgs e)
=>ChangeHeaderService(SaleService.ToGo);

/// <summary>
/// Unlike ChooseService, this changes the dining option without leaving the page. The buttons are
/// restyled only after the handler succeeds.
/// </summary>
private void ChangeHeaderService(SaleService service)
{
    Run(async()=>
    {
        if(ServiceRequested is not null)
            await ServiceRequested(service);

        SetServiceButtons(service);
    },"Updating dining option…");
}

/// <summary>
/// Gives the selected option's header button the highlighted background and text colours, and the
/// other button the plain ones. BindSale also calls this with the sale's service.
/// </summary>
private void SetServiceButtons(SaleService service)
{
    if(ForHereHeaderButton is null || TakeOutHeaderButton is null)
        return;

    ForHereHeaderButton.Background=
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(
        service==SaleService.ToStay?"#FFFFFF":"#F1F3F5"));

    TakeOutHeaderButton.Background=
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(
        service==SaleService.ToGo?"#FFFFFF":"#F1F3F5"));

    ForHereHeaderButton.Foreground=
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(
        service==SaleService.ToStay?"#007CAA":"#193142"));

    TakeOutHeaderButton.Foreground=
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(
        service==SaleService.ToGo?"#007CAA":"#193142"));
}

    /// <summary>
    /// Records the dining option, then opens the order-name page or the menu according to
    /// AskOrderName. If the handler throws, the customer stays on the dining page.
    /// </summary>
    private void ChooseService(SaleService service)
    {
        Run(async()=>
        {
            if(ServiceRequested is not null)
                await ServiceRequested(service);
            if(AskOrderName)
            {
             OrderNameBox.Clear();
             ShowPage(OrderNamePage,1);
             OrderNameBox.Focus();
            }
            else
            {
             ShowPage(MenuPage,1); 
            }
                
        },"Starting order…");
    }

    private void OrderKey_Click(object sender,RoutedEventArgs e)
    {
        // On-screen key: appends the Tag text unless the name would pass 20 characters, and keeps
        // the caret at the end.
        if(sender is not Button{Tag:string value})return;
        if(OrderNameBox.Text.Length+value.Length<=20)
        {
            OrderNameBox.Text+=value;
            OrderNameBox.CaretIndex=OrderNameBox.Text.Length;
        }
    }

    private void OrderDelete_Click(object sender,RoutedEventArgs e)
    {
        // Drops the last character; an empty box is left as is.
        if(OrderNameBox.Text.Length>0)
            OrderNameBox.Text=OrderNameBox.Text[..^1];
    }

    private void OrderClear_Click(object sender,RoutedEventArgs e)
    =>OrderNameBox.Clear();

    private void OrderBack_Click(object sender,RoutedEventArgs e)
    {
        ShowPage(DiningPage,-1);
    }

    private void OrderDone_Click(object sender,RoutedEventArgs e)
    {
        Run(async()=>
        {
            var name=OrderNameBox.Text.Trim();
            // A name that is blank after trimming throws inside Run. Run shows the message as a
            // notice, and the order-name page stays open.
            if(string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Enter a name for this order.");
            
            if(OrderNameRequested is not null)
                await OrderNameRequested(name);

            ShowPage(MenuPage,1);
        },"Saving order name…");
    }

    /// <summary>
    /// Cash pays at once, while card goes through the confirmation page first.
    /// </summary>
    private void Cash_Click(object sender,RoutedEventArgs e)
    =>Pay(KioskPaymentChoice.Cash);

    private void Card_Click(object sender,RoutedEventArgs e)
    =>ShowPage(CardConfirmationPage,1);

    private void CardConfirmationBack_Click(object sender,RoutedEventArgs e)
=>ShowPage(PaymentPage,-1);

    private void CardOrderBack_Click(object sender,RoutedEventArgs e)
=>ShowPage(CheckoutPage,-1);

    private void CardPay_Click(object sender,RoutedEventArgs e)
=>Pay(KioskPaymentChoice.Card);

    /// <summary>
    /// Sends the payment choice and current tip to the host. The card message also makes SetBusy
    /// show the pinpad panel.
    /// </summary>
    private void Pay(KioskPaymentChoice choice)
=>Run(()=>PaymentRequested?.Invoke(choice,_selectedTip)??Task.CompletedTask,
    choice==KioskPaymentChoice.Card
        ?"Follow the instructions on the card terminal…"
        :"Saving your cash order…");
    

    private void NewOrder_Click(object sender,RoutedEventArgs e)
    {
    // Skips the rest of the countdown.
    _completionTimer.Stop();
    _=BeginNewOrderFromCompletion();
    }

    private void StartOver_Click(object sender,RoutedEventArgs e)
    {
        // Clears the sale through the host only when the cart has lines, then resets the tip and
        // returns to the dining choice.
        Run(async()=>
        {
            if(Cart.Count>0 && ClearRequested is not null)
                await ClearRequested();

            _selectedTip=0;
            UpdateTipPresentation(Pos01Calculator.UnpaidTotals([]));
            ShowPage(DiningPage,-1);
        },"Starting over…");
    }

    /// <summary>
    /// Staff actions are raised directly, without Run's busy handling or awaiting.
    /// </summary>
    private void Staff_Click(object sender,RoutedEventArgs e)
    => StaffRequested?.Invoke();

    private void StaffReturn_Click(object sender,RoutedEventArgs e)
    => ShowPage(DiningPage,-1);

    private void StaffScreensaver_Click(object sender,RoutedEventArgs e)
=>ShowPage(ScreensaverPage,-1);

    private void StaffLogout_Click(object sender,RoutedEventArgs e)
    => LogoutRequested?.Invoke();

    private void StaffOrders_Click(object sender,RoutedEventArgs e)
    => SavedOrdersRequested?.Invoke();

    private void StaffReport_Click(object sender,RoutedEventArgs e)
    => RegisterReportRequested?.Invoke();

    private void NoticeOk_Click(object sender,RoutedEventArgs e)
    {
        NoticeLayer.Visibility=Visibility.Collapsed;
        Focus();
    }

    private void OnKeyDown(object sender,KeyEventArgs e)
    {
        RestartIdleTimer();
        // Enter jumps back to the menu from every page except the dining choice, the order name,
        // the completion page and the screensaver.
        if(e.Key==Key.Enter
            && _current!=DiningPage
            && _current!=OrderNamePage
            && _current!=CompletionPage
            && _current!=ScreensaverPage)
        {
            ShowPage(MenuPage,-1);
            e.Handled=true;
        }
    }

    /// <summary>
    /// Ignored while busy. A right swipe of more than 140 units goes back: payment to checkout, and
    /// search or checkout to the menu. Left swipes and other pages do nothing.
    /// </summary>
    private void OnManipulationCompleted(object sender,ManipulationCompletedEventArgs e)
    {
        if(_busy)return;
        var horizontal=e.TotalManipulation.Translation.X;
        if(horizontal>140 && _current==PaymentPage)
            ShowPage(CheckoutPage,-1);
        else if(horizontal>140 && _current==SearchPage)
            ShowPage(MenuPage,-1);
        else if(horizontal>140 && _current==CheckoutPage)
            ShowPage(MenuPage,-1);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// These events return tasks so Run can await host work. If several handlers are attached,
    /// invoking the event waits only on the task returned by the last one.
    /// </summary>
    public event Func<KioskCategoryItem,Task>? CategoryRequested;
    public event Func<KioskProductItem,decimal,Task>? ProductRequested;
    public event Func<KioskCartItem,decimal,Task>? QuantityRequested;
    public event Func<KioskCartItem,Task>? RemoveRequested;
    public event Func<Task>? ClearRequested;
    public event Func<SaleService,Task>? ServiceRequested;
    public event Func<string,Task>? OrderNameRequested;
    public event Func<KioskPaymentChoice,decimal,Task>? PaymentRequested;
    public event Func<Task>? NewOrderRequested;
    public event Action? StaffRequested;
    public event Action? LogoutRequested;
    public event Action? SavedOrdersRequested;
    public event Action? RegisterReportRequested;

    /// <summary>
    /// CallerMemberName fills in the caller's name when no name is passed; every call in this class
    /// passes one explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string? name=null)
    => PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>How a kiosk customer chose to pay.</summary>
public enum KioskPaymentChoice { Cash, Card }
