using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
#if WINDOWS
using Microsoft.UI.Windowing;
using DependencyObject = Microsoft.UI.Xaml.DependencyObject;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using UIElement = Microsoft.UI.Xaml.UIElement;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    internal static async Task VerifyCartBottomPreview(Window owner,string folder)
    {
        // Refuses to run without the preview flag, because this replaces the window's page and
        // changes its presenter.
        if(!Environment.GetCommandLineArgs().Contains("--cart-bottom-preview")) throw new InvalidOperationException("Cart inset verification requires the no-sale preview flag.");
        Directory.CreateDirectory(folder);
        Page original=owner.Page;
        // The native WinUI window is required for presenter and size changes; without a handler
        // the check cannot run.
#if WINDOWS
        var nativeWindow=owner.Handler?.PlatformView as Microsoft.UI.Xaml.Window ?? throw new InvalidOperationException("The preview window is not ready.");
#endif
        // Presenter kind and size are saved here so the finally block can put the window back as
        // it was.
#if WINDOWS
        var originalPresenter=nativeWindow.AppWindow.Presenter.Kind;
        var originalSize=nativeWindow.AppWindow.Size;
#endif
        var checks=new List<string>(); var measurements=new List<object>(); var screenMeasurements=new List<object>();
        var json=new JsonSerializerOptions { WriteIndented=true };
        string stage="starting"; string? failedCheck=null;
        // A failed check is kept apart and becomes the exception message; passed checks go to the
        // list.
        void Expect(bool condition,string text)
        {
            if(!condition){failedCheck=text;throw new InvalidOperationException(text);}
            checks.Add(text);
        }
        async Task ReportProgress(string value)
        {
            stage=value;
            await File.WriteAllTextAsync(Path.Combine(folder,"progress.txt"),value);
        }
        try
        {
            // Every cart size runs in both layouts: the 1024x768 window first, then fullscreen.
            foreach(bool fullscreen in new[] { false,true })
            {
                string sizeName=fullscreen ? "fullscreen" : "small";
                foreach(int count in new[] { 1,22,100,500 })
                {
                    await ReportProgress(sizeName+"-"+count+"-mount");
                    // A fresh page with a synthetic cashier is built for each scenario, so no
                    // state carries over from the previous cart size.
                    var page=new Pos01Page(new CashierIdentity(1,"SYNTHETIC",0),1,"cart-inset-only",()=>{}){layoutPreview=true};
                    page.stationHealth[0]=new("Online","Synthetic internet state",StationHealthTone.Good);
                    page.stationHealth[1]=new("Active","Synthetic synchronization state",StationHealthTone.Good);
                    page.stationHealth[2]=new("No paper","Synthetic printer state",StationHealthTone.Error);
                    page.stationHealth[4]=new("Disconnected","Synthetic scanner state",StationHealthTone.Error);
                    page.stationHealth[5]=new("Connected","Synthetic scale state",StationHealthTone.Good);
                    page.stationHealth[6]=new("Unavailable","Synthetic fingerprint state",StationHealthTone.Error);
                    var authorization=new DateTimeOffset(2026,09,24,12,0,0,TimeSpan.FromHours(-4));
                    // Lines get codes SYNTH1, SYNTH2 and so on, so each row can be identified in
                    // screenshots; only the last line carries the manager authorization date.
                    var snapshot=SaleSnapshot.Create(1,1,new TaxRates(0,0,0,0,0))with{Lines=Enumerable.Range(1,count).Select(i=>new DetailLine{LineId=Guid.NewGuid(),Noline=i,Nparent=i,Id=i,Barcode="SYNTH"+i,Descrip="SYNTHETIC ROW "+i,Cant=1m,Qty=1m,Totitem=1,Price=1m,Vprice=1m,Priceext=1m,Nosaver=1,AgeAuthorizedAt=i!=count?null:authorization}).ToArray()};
                    // Selecting the last line makes the first scroll target the cart bottom.
                    page.session=new(new AgePreviewStore(snapshot),snapshot);page.selectedLine=count;
                    owner.Page=page;
                    async Task WaitForPosition(int target,string phase,bool requireBottomGap)
                    {
                        await ReportProgress(sizeName+"-"+count+"-"+phase);
                        CartInsetMeasurement? measured=null;
                        // Polls up to 35 times at 40 ms, because handler layout lags behind the
                        // managed tree.
                        for(int attempt=0;attempt<35;attempt++)
                        {
                            await Task.Delay(40);
#if WINDOWS
                            (page.Handler?.PlatformView as UIElement)?.UpdateLayout();
#endif
                            measured=MeasureCartInset(page,target);
                            if(measured is not null && measured.RowHeight>0 && measured.Row.Top>=measured.Viewport.Top-1 && measured.Row.Bottom<=measured.VisibleViewport.Bottom+1
                                && measured.Viewport.Bottom<=measured.CartFrameInner.Bottom+1
                                && (!requireBottomGap || measured.VisibleBottomGap>=page.CartBottomInset-1 && Math.Abs(measured.VerticalOffset-measured.ScrollableHeight)<=1))
                                break;
                        }
                        string where=sizeName+"/"+count+"/"+phase;
                        Expect(measured is not null,"Native cart row and viewport exist: "+where);
                        measurements.Add(new { size=sizeName,count,target,phase,cartBottomInset=page.CartBottomInset,measurements=measured });
                        await File.WriteAllTextAsync(Path.Combine(folder,"measurements.json"),JsonSerializer.Serialize(measurements,json));
                        Expect(measured!.ManagedAncestors.All(parent=>parent.Bounds.Bottom<=parent.LayoutSlot.Bottom+1 && parent.Bounds.Height<=parent.LayoutSlot.Height+1),"SaleBox ancestors remain within their assigned screen areas: "+where);
                        Expect(measured.Viewport.Top>=measured.CartFrameInner.Top-1 && measured.Viewport.Bottom<=measured.CartFrameInner.Bottom+1,"Native scroll viewport stays inside the real SaleBox border: "+where);
                        Expect(measured.Row.Top>=measured.VisibleViewport.Top-1 && measured.Row.Bottom<=measured.VisibleViewport.Bottom+1,"Complete native row stays inside the visible SaleBox viewport: "+where);
                        Expect(Math.Abs(measured.Viewport.Height-measured.ViewportHeight)<=2,"Native presenter agrees with the scroll viewport height: "+where);
                        if(requireBottomGap)
                        {
                            Expect(measured.VisibleBottomGap>=page.CartBottomInset-1,"Last row leaves the required gap above the real SaleBox border: "+where);
                            Expect(Math.Abs(measured.VerticalOffset-measured.ScrollableHeight)<=1,"Last row reaches the actual native scroll end: "+where);
                            Expect(measured.Authorization is { } annotation && annotation.Top>=measured.Row.Top-1 && annotation.Bottom<=measured.Row.Bottom+1
                                && annotation.Bottom<=measured.VisibleViewport.Bottom-page.CartBottomInset+1,"Last authorization annotation remains fully inside its row and real SaleBox border: "+where);
                        }
                        int cartViewportRows=(int)Math.Ceiling(measured.ViewportHeight/Math.Max(48,40*page.factor));
                        Expect(page.swipeRows.Count<=cartViewportRows+10,"Mounted rows remain bounded by the viewport: "+where);
                        Expect(ReferenceEquals(page.session.Current,snapshot),"Viewport changes preserve the entire synthetic sale: "+where);
                        await CaptureCartScreen(phase);
                    }
                    async Task<CartScreenMeasurement> CaptureCartScreen(string phase)
                    {
#if WINDOWS
                        (page.Handler?.PlatformView as UIElement)?.UpdateLayout();
#endif
                        var measurement=MeasureCartScreen(page);
                        screenMeasurements.Add(new { size=sizeName,count,phase,measurement });
                        await File.WriteAllTextAsync(Path.Combine(folder,"screen-measurements.json"),JsonSerializer.Serialize(screenMeasurements,json));
                        ValidateCartScreen(measurement,(condition,message)=>Expect(condition,message+": "+sizeName+"/"+count+"/"+phase));
                        return measurement;
                    }
#if WINDOWS
                    nativeWindow.AppWindow.SetPresenter(fullscreen?AppWindowPresenterKind.FullScreen:AppWindowPresenterKind.Overlapped);
#endif
                    // Resize only applies to the overlapped presenter; fullscreen takes the screen
                    // size.
#if WINDOWS
                    if(!fullscreen)nativeWindow.AppWindow.Resize(new(1024,768));
#endif
                    // The delay lets the layout settle before rows are measured. Input is blocked
                    // and the keyboard unbound so nothing typed can change the synthetic sale
                    // during the checks.
                    await Task.Delay(450); page.active=true;page.root.InputTransparent=true;page.UnbindKeyboard();
                    Expect(page.session.Current.Lines.Count==count,"Synthetic line count retained: "+sizeName+"/"+count);
                    page.ScrollToSelected(false);await WaitForPosition(count,"last",true);
                    page.SelectLine(1);page.ScrollToSelected(false);await WaitForPosition(1,"first",false);
                    page.SelectLine(count);page.ScrollToSelected(false);await WaitForPosition(count,"return-last",true);
                    // Render rebuilds the page and can restore input handling, so input is blocked
                    // and the keyboard unbound again.
                    page.Render();page.root.InputTransparent=true;page.UnbindKeyboard();
                    await WaitForPosition(count,"rebuilt-last",true);
                    var emptySnapshot=SaleSnapshot.Create(1,1,new TaxRates(0,0,0,0,0));
                    // Swapping in an empty sale checks that rows and the bottom spacer collapse to
                    // zero height.
                    page.session=new(new AgePreviewStore(emptySnapshot),emptySnapshot);page.selectedLine=null;
                    page.RebuildRows();page.UpdateTotals();
                    await Task.Delay(100);
                    Expect(page.cartViewportLines.Count==0&&page.swipeRows.Count==0&&page.CartContentHeight==0&&page.cartAfterSpace.HeightRequest==0,"Empty synthetic sale removes rows and bottom extent: "+sizeName+"/"+count);
                    // The full snapshot is restored before capture so later steps run with count
                    // lines again.
                    page.session=new(new AgePreviewStore(snapshot),snapshot);
                    await CaptureCartScreen("empty");
                    page.selectedLine=count;
                    page.RebuildRows();page.UpdateTotals();
                    page.ScrollToSelected(false);await WaitForPosition(count,"restored-after-empty",true);
                    // The checkout notice is only tested on the largest cart, where the list must
                    // scroll and the lost viewport height shows.
                    if(count==500)
                    {
                        var beforeNotice=MeasureCartInset(page,count);
                        var screenBeforeNotice=await CaptureCartScreen("before-checkout-notice");
                        page.checkoutMessage!.Text="Synthetic checkout notice";
                        page.checkoutNotice!.IsVisible=true;
                        await Task.Delay(120);
                        page.ScrollToSelected(false);
                        await WaitForPosition(count,"checkout-notice",true);
                        var withNotice=MeasureCartInset(page,count);
                        var screenNotice=await CaptureCartScreen("checkout-notice-details");
                        // The notice is expected to shrink the cart viewport by its HeightRequest
                        // plus a 4-unit gap, within 2 units; a 60-unit notice gives a viewport
                        // about 64 shorter.
                        Expect(Math.Abs(beforeNotice.Viewport.Height-withNotice.Viewport.Height-(page.checkoutNotice.HeightRequest+4))<=2,"Checkout notice reserves its requested height and gap: "+sizeName);
                        // The visible cart rows must end at least 3 units above the notice, and
                        // both the notice text and its action must sit inside the notice bounds,
                        // which in turn sit inside the cart frame's inner rectangle.
                        Expect(screenNotice.Notice is{Visible:true,WithinAncestors:true} notice&&CartScreenContains(withNotice.CartFrameInner,notice.Bounds)&&withNotice.Viewport.Bottom<=notice.Bounds.Top-3 && screenNotice.NoticeText.Count>=2 && screenNotice.NoticeText.All(text=>text.Visible && text.WithinAncestors && CartScreenContains(notice.Bounds,text.Bounds))&&screenNotice.NoticeAction is{Visible:true,WithinAncestors:true} action&&CartScreenContains(notice.Bounds,action.Bounds),"Checkout notice and its action remain complete inside the SaleBox: "+sizeName);
                        // Balance and footer tops may move by at most 1 unit between the two
                        // captures, so the notice has to take its space from the cart and not from
                        // the layout below it.
                        Expect(Math.Abs(screenNotice.BalanceFrame.Top-screenBeforeNotice.BalanceFrame.Top)<=1&&Math.Abs(screenNotice.Footer.Top-screenBeforeNotice.Footer.Top)<=1,"Checkout notice cannot push Balance or the footer down: "+sizeName);
                        page.checkoutNotice.IsVisible=false;
                        await Task.Delay(120);
                        page.ScrollToSelected(false);
                        await WaitForPosition(count,"checkout-notice-dismissed",true);
                    }
#if WINDOWS
                    if(count==500)
                        await AgeVerificationPreviewPage.CaptureElement((UIElement)page.Handler!.PlatformView!,folder,"cart-bottom-"+sizeName+"-500.png");
#endif
                    page.active=false;
                }
            }
            await ReportProgress("complete");
            var results=new { success=true,scenarios=new[] { 1,22,100,500},sizes=new[] { "1024x768","fullscreen"},checks,measurements,screenMeasurements,createdSales=false,createdReceiptCopies=false,note="In-memory synthetic store only",persistedStore=false };
            await File.WriteAllTextAsync(Path.Combine(folder,"results.json"),JsonSerializer.Serialize(results,json));
        }
        catch(Exception ex)
        {
            // On failure the stage and the failed check are saved to error.json before the
            // exception is rethrown.
            var results=new { success=false,stage,failedCheck,exception=ex.GetType().Name,checks,measurements,screenMeasurements,createdSales=false,createdReceiptCopies=false };
            await File.WriteAllTextAsync(Path.Combine(folder,"error.json"),JsonSerializer.Serialize(results,json));
            throw;
        }
        finally
        {
            // Always restores the owner page and presenter, even after a failure.
            owner.Page=original;
#if WINDOWS
            nativeWindow.AppWindow.SetPresenter(originalPresenter);
#endif
            // The saved size is reapplied only when the window started overlapped; a fullscreen
            // window gets its size from the presenter.
#if WINDOWS
            if(originalPresenter==AppWindowPresenterKind.Overlapped)nativeWindow.AppWindow.Resize(originalSize);
#endif
        }
    }

    private static CartScreenMeasurement MeasureCartScreen(Pos01Page page)
    {
#if WINDOWS
        var nativeRoot=page.Handler?.PlatformView as FrameworkElement ?? throw new InvalidOperationException("The native POS page is unavailable.");
#endif
        var bodyGrid=(View)((Layout)page.root).Children[1];
        var sideBorder=(Border)((Layout)page.root).Children[2];
        var rightGrid=page.normalRight ?? throw new InvalidOperationException("The payment controls are unavailable.");
        var rightStage=(View)((Element)rightGrid).Parent!;
        // The device status panel must not exist on the sale screen, and its presence counts as a
        // failure.
        if(page.stationStatusPanel is not null)throw new InvalidOperationException("Device status belongs in Options.");
        var balance=page.balanceLabel ?? throw new InvalidOperationException("The Balance amount is unavailable.");
        var balanceTitle=page.balanceTitleLabel ?? throw new InvalidOperationException("The Balance title is unavailable.");
        // Returns the nearest Border ancestor of the Balance amount, which is measured as the
        // Balance frame.
        Border FindBorder(Element element)
        {
            for(Element? parent=element.Parent;parent is not null;parent=parent.Parent)
                if(parent is Border border)return border;
            throw new InvalidOperationException("The Balance border is unavailable.");
        }
        var balanceFrameBorder=FindBorder(balance);
        // Only the six last-row keypad and payment buttons are selected, matched by caption.
        var buttons=DescendantViews(rightGrid).OfType<GlossyButton>().Where(button=>button.Caption is "00" or "0" or "Enter" or "Point Reward" or "On Account" or "ORDER").ToArray();
#if WINDOWS
        var page_=new Rect(0,0,nativeRoot.ActualWidth,nativeRoot.ActualHeight);
#endif
        Rect ScreenBounds(View view)
        {
#if WINDOWS
            if(view.Handler?.PlatformView is FrameworkElement native)
            {
                var origin=native.TransformToVisual(nativeRoot).TransformPoint(new Windows.Foundation.Point());
                return new(origin.X,origin.Y,native.ActualWidth,native.ActualHeight);
            }
#endif
            return Rect.Zero;
        }
        var main=ScreenBounds(bodyGrid);var right=ScreenBounds(rightGrid);var stage=ScreenBounds(rightStage);
        var cart=ScreenBounds(sideBorder);
        var balanceFrame=ScreenBounds(balanceFrameBorder);
        // A panel counts as visible only if the MAUI view and its native element both have size,
        // opacity, visibility and enabled state, and no native ancestor clips it out.
#if WINDOWS
        bool panelsVisible=new View[]{bodyGrid,rightGrid,rightStage,sideBorder,balanceFrameBorder}.All(view=>view.Width>0 && view.Height>0 && view.Opacity>0 && view.IsVisible && view.IsEnabled && ScreenBounds(view)!=Rect.Zero && view.Handler?.PlatformView is FrameworkElement element && element.ActualWidth>0 && element.ActualHeight>0 && element.Visibility==Microsoft.UI.Xaml.Visibility.Visible && element.Opacity>0 && (element is not Microsoft.UI.Xaml.Controls.Control control || control.IsEnabled) && WithinAncestors(element));
        var checkoutNotice=page.checkoutNotice is{IsVisible:true}?MeasureControl(page.checkoutNotice,"Checkout notice"):null;
        var checkoutAction=page.checkoutNotice is{IsVisible:true}?page.checkoutAction is null?null:MeasureControl(page.checkoutAction,page.checkoutAction.Caption):null;
        return new(page_,main,right,stage,cart,Rect.Zero,Rect.Zero,balanceFrame,CartScreenRectangle(balanceFrameBorder),
            panelsVisible,new[]{MeasureControl(balanceTitle,balanceTitle.Text),MeasureControl(balance,balance.Text)},Array.Empty<CartScreenControl>(),buttons.Select(button=>MeasureControl(button,button.Caption)).ToArray(),buttons.SelectMany(button=>Descendants(button).OfType<Label>().Cast<VisualElement>()).Select((view,index)=>MeasureControl(view,view.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBlock text?text.Text:"Button/payment text "+index)).ToArray(),Descendants(sideBorder).OfType<Label>().Cast<VisualElement>().Select((view,index)=>MeasureControl(view,view.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBlock text?text.Text:"Summary/footer text "+index)).ToArray(),checkoutNotice,checkoutAction,page.checkoutNotice is{IsVisible:true}?Descendants(page.checkoutNotice).OfType<Label>().Cast<VisualElement>().Select((view,index)=>MeasureControl(view,view.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBlock text?text.Text:"Checkout notice text "+index)).ToArray():Array.Empty<CartScreenControl>());
#else
        throw new PlatformNotSupportedException("The cart screen is measured on its native WinUI elements.");
#endif
#if WINDOWS
        CartScreenControl? MeasureControl(VisualElement view,string name){
            // Returns null when the control has no native element, so a missing handler shows up
            // as a failed check and not as an exception.
            if(view.Handler?.PlatformView is not FrameworkElement element)return null;
            bool visible=view.Width>0 && view.Height>0 && view.Opacity>0 && view.IsVisible && view.IsEnabled && element.ActualWidth>0 && element.ActualHeight>0 && element.Visibility==Microsoft.UI.Xaml.Visibility.Visible && element.Opacity>0 && (element is not Microsoft.UI.Xaml.Controls.Control control || control.IsEnabled);bool within=WithinAncestors(element)&&ExactClipsContain(element);
            // The inset sums the top and bottom margins, plus top and bottom padding when the
            // element is a Control.
            return new(name,visible,within,ScreenBounds(view),element.DesiredSize.Height,element.ActualHeight,element.Margin.Top+(element is Microsoft.UI.Xaml.Controls.Control padded?padded.Padding.Top+padded.Padding.Bottom:0)+element.Margin.Bottom,ClipBounds(element));
        }
#endif
    }

    /// <summary>
    /// Allows 1 unit of tolerance on each edge to absorb rounding in the layout.
    /// </summary>
    private static bool CartScreenContains(Rect parent,Rect child)=>child.Width>0 && child.Height>0 && child.Left>=parent.Left-1 && child.Top>=parent.Top-1 && child.Right<=parent.Right+1 && child.Bottom<=parent.Bottom+1;

    private static void ValidateCartScreen(CartScreenMeasurement screen,Action<bool,string> require)
    {
        require(screen.PanelsVisible && CartScreenContains(screen.Page,screen.Main) && CartScreenContains(screen.Page,screen.Footer) && screen.Main.Bottom<screen.Footer.Top,"Full main workspace and footer remain visible without overlap");
        require(CartScreenContains(screen.Main,screen.RightStage)&&CartScreenContains(screen.RightStage,screen.Right),"Native menu and payment viewport fits the main workspace");
        require(screen.BalanceText.Count==2&&screen.BalanceText.All(text=>text.Visible&&text.WithinAncestors&&CartScreenContains(screen.BalanceInner,text.Bounds))&&CartScreenContains(screen.Main,screen.BalanceFrame),"Complete Balance title, amount and border remain visible");
        require(screen.StatusIcons.Count==0,"Main sale screen does not mount device status indicators");
        string[] captions=["00","0","Enter","Point Reward","On Account","ORDER"];
        // Each caption must appear exactly once, so a duplicated button fails the check as much as
        // a missing one does.
        require(screen.BottomButtons.Count==captions.Length&&captions.All(caption=>screen.BottomButtons.Count(button=>button.Name==caption)==1)&&screen.BottomButtons.All(button=>button.Visible&&button.WithinAncestors&&CartScreenContains(screen.Right,button.Bounds))&&screen.ButtonText.Count>=captions.Length&&screen.ButtonText.All(text=>text.Visible&&text.WithinAncestors),"All six last-row keypad and payment controls and their text remain visible");
        // At least five footer labels are expected, and every one must lie inside the footer
        // bounds.
        require(screen.FooterText.Count>=5&&screen.FooterText.All(text=>text.Visible&&text.WithinAncestors&&CartScreenContains(screen.Footer,text.Bounds)),"All footer text remains fully inside the visible footer");
    }

    private static CartInsetMeasurement? MeasureCartInset(Pos01Page page,int target)
    {
        // Returns null instead of throwing when the page, the scroll view or the target row has no
        // native view yet, so callers must handle a missing measurement.
#if WINDOWS
        if(page.Handler?.PlatformView is not UIElement nativeRoot || page.cartScroll.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ScrollViewer nativeScroll || !page.swipeRows.TryGetValue(target,out var row) || row.Handler?.PlatformView is not FrameworkElement nativeRow)return null;
#endif

        var layout=new List<CartInsetAncestor>();var nativeAncestors=new List<CartInsetNativeAncestor>();
        Border? sideBorder=null;int sequence=0;
        // Walks from the cart scroll view up to the page; the first Border met on the way is taken
        // as the cart's side frame. The walk stops at the page so window-level parents are not
        // measured.
        for(Element? element=page.cartScroll;element is not null;element=element.Parent)
        {
#if WINDOWS
            var measurement=MeasureLayoutElement(element,sequence++,nativeRoot);
            if(measurement is not null)layout.Add(measurement);
#endif
            sideBorder??=element as Border;
            if(element==page)break;
        }
#if WINDOWS
        if(sideBorder?.Handler?.PlatformView is not FrameworkElement nativeSideBorder)return null;
        var sideFrame=MeasureNative(nativeSideBorder,nativeRoot);
#endif
        double strokeInset=sideBorder.StrokeThickness;
        // Inner frame = outer frame minus the stroke on each side minus padding; with a 2-unit
        // stroke and 8-unit padding, a 300-wide frame leaves 300-4-16=280. Width and height are
        // clamped at zero so a collapsed border never gives a negative rectangle.
#if WINDOWS
        var sideFrameInner=new Rect(sideFrame.X+strokeInset+sideBorder.Padding.Left,sideFrame.Y+strokeInset+sideBorder.Padding.Top,Math.Max(0,sideFrame.Width-(2*strokeInset)-sideBorder.Padding.HorizontalThickness),Math.Max(0,sideFrame.Height-(2*strokeInset)-sideBorder.Padding.VerticalThickness));
#endif
        var scrollParentAncestors=new List<CartInsetAncestor>();
        if(page.cartScroll.Parent is IVisualTreeElement scrollParent)
        {
            int scrollParentSequence=0;
            foreach(var element in scrollParent.GetVisualChildren().OfType<Element>())
            {
#if WINDOWS
                var measurement=MeasureLayoutElement(element,scrollParentSequence++,nativeRoot);
                if(measurement is not null)scrollParentAncestors.Add(measurement);
#endif
            }
        }
        sequence=0;
        // Native parents are numbered even when they are not FrameworkElements, so sequence
        // numbers keep their tree depth. The walk ends at the page's native root.
#if WINDOWS
        for(DependencyObject? element=nativeScroll;element is not null;element=Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element))
        {
            if(element is FrameworkElement frameworkElement)
            {
                Rect? exactClip=null;
                // Only an explicit Clip geometry is transformed into page coordinates; elements
                // without one record a null exact clip.
                if(frameworkElement.Clip is{} geometry)
                {
                    var transform=frameworkElement.TransformToVisual(nativeRoot);
                    var transformed=transform.TransformBounds(geometry.Rect);
                    exactClip=new Rect(transformed.X,transformed.Y,transformed.Width,transformed.Height);
                }
                nativeAncestors.Add(new(sequence,frameworkElement.GetType().Name,MeasureNative(frameworkElement,nativeRoot),MeasureNativeClip(frameworkElement,nativeRoot),frameworkElement.DesiredSize.Height,frameworkElement.Clip?.GetType().Name,exactClip));
            }
            sequence++;
            if(element==nativeRoot)break;
        }
#endif
        // Falls back to the ScrollViewer itself when no ScrollContentPresenter is found in its
        // native tree.
#if WINDOWS
        var presenter=NativeDescendants(nativeScroll).OfType<FrameworkElement>().FirstOrDefault(view=>view.GetType().Name=="ScrollContentPresenter")??nativeScroll;
        var nativeRowBounds=MeasureNative(nativeRow,nativeRoot);
        var presenterBounds=MeasureNative(presenter,nativeRoot);
#endif
        // Intersects the scroll presenter with the border's inner rectangle so the bottom gap is
        // measured against what is actually visible, not against content that the border clips.
#if WINDOWS
        double clippedLeft=Math.Max(presenterBounds.Left,sideFrameInner.Left),clippedTop=Math.Max(presenterBounds.Top,sideFrameInner.Top),clippedRight=Math.Min(presenterBounds.Right,sideFrameInner.Right),clippedBottom=Math.Min(presenterBounds.Bottom,sideFrameInner.Bottom);
        var clippedPresenter=new Rect(clippedLeft,clippedTop,Math.Max(0,clippedRight-clippedLeft),Math.Max(0,clippedBottom-clippedTop));
        FrameworkElement? authorizationLabel=LogicalDescendants(row).OfType<Label>().Cast<VisualElement>().FirstOrDefault(label=>SemanticProperties.GetDescription(label)=="Item manager authorization date")?.Handler?.PlatformView as FrameworkElement;
        return new(nativeRowBounds,presenterBounds,authorizationLabel is null?null:MeasureNative(authorizationLabel,nativeRoot),presenterBounds.Bottom-nativeRowBounds.Bottom,row.Height,nativeScroll.ViewportHeight,nativeScroll.ExtentHeight,nativeScroll.ScrollableHeight,nativeScroll.VerticalOffset,page.cartScroll.ScrollY,((VisualElement)page.cartScroll).Height,page.cartScroll.ContentSize.Height,((VisualElement)page.cartTable).Height,page.CartContentHeight,((VisualElement)page.cartBeforeSpace).HeightRequest,((VisualElement)page.cartAfterSpace).HeightRequest,page.swipeRows.Count,presenter.GetType().Name,sideFrame,sideFrameInner,clippedPresenter,clippedPresenter.Bottom-nativeRowBounds.Bottom,layout,scrollParentAncestors,nativeAncestors);
#else
        return null;
#endif
    }

    /// <summary>
    /// The inset never drops below 16 and grows with factor; with factor 1.5 it is 24.
    /// </summary>
    private double CartBottomInset => Math.Max(16,16*factor);
}
