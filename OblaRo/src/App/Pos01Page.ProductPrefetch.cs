using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Sync;
using FirebirdSql.Data.FirebirdClient;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
#endif
using ControlsColumnCount = Microsoft.Maui.Controls.Grid;
using MauiSwitch = Microsoft.Maui.Controls.Switch;
#if WINDOWS
using WebView2 = Microsoft.UI.Xaml.Controls.WebView2;
#endif
namespace OblaRo.App; public sealed partial class Pos01Page : ModalHostPage
{
    private async Task PrepareInitialProductRecordsAsync(CancellationToken cancellation = default)
    {
        preparedProductRecords = null; unavailableInitialProductKey = null;
        // Kiosk, restaurant and layout-preview modes, and catalogs other than Firebird, skip
        // preparation entirely and leave no prepared records.
        if (Kiosk || Restaurant || layoutPreview || catalog is not FirebirdPosCatalog || posInstallation?.Menu is not {} menus) return;
        var lists = menus.Where(x=>x.ProductSource is not null||x.List>0).OrderBy(x=>x.Id).ToArray(); if(lists.Length==0) return;
        // Precedence: a top-level produce list, then any produce list, then the list last used,
        // then the lowest id.
        var last=Preferences.Default.Get(LastProductListPreference,string.Empty); var first=lists.FirstOrDefault(x=>x.Parent==0&&IsProduceList(x))??lists.FirstOrDefault(IsProduceList)??lists.FirstOrDefault(x=>ProductMetadataKey(x.ProductSource is null?x.List:x.Id,x.ProductSource)==last)??lists[0];
        ReportSalePreparation(SalePreparationStage.Products); var start=Stopwatch.GetTimestamp();
        // Lists without a product source are keyed by their List number, others by their own Id;
        // the same rule is used wherever the key is built.
        try { int id=first.ProductSource is null?first.List:first.Id; await ReadProductMetadataAsync(id,first.ProductSource,0,string.Empty,cancellation); UiDiagnostics.Record("Initial product records prepared",preparedProductRecords?.Window.Items.Count,Stopwatch.GetElapsedTime(start).TotalMilliseconds); }
        catch(Exception error) when(!cancellation.IsCancellationRequested){ preparedProductRecords=null; unavailableInitialProductKey=ProductMetadataKey(first.ProductSource is null?first.List:first.Id,first.ProductSource); UiDiagnostics.Record("Initial product preparation skipped; POS may open",error:error); }
    }
    /// <summary>
    /// Lets the sale open even though the first list failed, so the caller can tell that this
    /// particular list is known to be unavailable.
    /// </summary>
    private bool InitialProductPreparationFailed(int id, PosProductListSource? source)=>unavailableInitialProductKey==ProductMetadataKey(id,source);

    private async Task<ProductListWindowResult> ReadProductMetadataAsync(int id, PosProductListSource? listSource, int page, string filter, CancellationToken cancellation = default)
    {
        if (catalog is not FirebirdPosCatalog source || posInstallation is not {} installation) throw new InvalidOperationException("The product list is unavailable.");
        // The shared lifetime is recreated once it has been cancelled, because a linked source
        // built from a cancelled token would fail every later read at once.
        if (productMetadataLifetime is null || productMetadataLifetime.IsCancellationRequested) { productMetadataLifetime?.Dispose(); productMetadataLifetime=new CancellationTokenSource(); }
        // Each new window read invalidates any background prefetch and cancels the previous
        // foreground request, so only the latest request can publish its result.
        CancelProductPrefetch(); var revision = ++productMetadataRevision; productMetadataRequest?.Cancel();
        using var request=CancellationTokenSource.CreateLinkedTokenSource(productMetadataLifetime.Token,cancellation);
        try
        {
            // Foreground reads are capped at 15 seconds; the timeout surfaces as an
            // OperationCanceledException that callers report as a timeout.
            productMetadataRequest = request; request.CancelAfter(TimeSpan.FromSeconds(15));
            var metadata = await ProductListLoading.ReadAsync(token => listSource is null ? source.MenuWindowAsync(id,installation.SectionTouch,page,filter,token) : source.MenuWindowAsync(listSource,page,filter,token),request.Token).WaitAsync(request.Token);
            // The awaited read may finish after the page closed, the installation changed, or a
            // newer request bumped the revision; treating that as cancellation keeps a stale
            // window from being stored as prepared records.
            request.Token.ThrowIfCancellationRequested(); if((!active&&!preparingSaleEntry)||installation!=posInstallation||revision!=productMetadataRevision) throw new OperationCanceledException(request.Token);
            preparedProductRecords = new(ProductMetadataKey(id,listSource),metadata,DateTime.UtcNow);
            return metadata;
        }
        finally
        {
            // A newer call may already have replaced the stored request, so only the request this
            // call installed is cleared.
            if(ReferenceEquals(productMetadataRequest,request)) productMetadataRequest=null;
        }
    }

    private bool TryPreparedProductRecords(int id, PosProductListSource? source, int page, string filter, out ProductListWindowResult result)
    {
        // Prepared records are reused only for the same list, page and trimmed filter (compared
        // case-insensitively), and never for a list whose sections have changed.
        if(preparedProductRecords is {} prepared&&prepared.Key==ProductMetadataKey(id,source)&&!changedProductSections.Contains(id)&&prepared.Window.Page==page&&string.Equals(prepared.Window.Filter,filter.Trim(),StringComparison.OrdinalIgnoreCase)){result=prepared.Window;return true;}
        result=null!;return false;
    }

    private async Task<bool> ChangeProductMetadataWindowAsync(int page,string filter)
    {
        if(!active||!productListOpen||alaCarte.Browsing||editing||IsModalOpen||posInstallation is not {} installation||productMenuId is not {} id)return false;
        var origin=productListSource;var start=Stopwatch.GetTimestamp();loadingProductList=true;QueueSaleState();long revision=0;
        try
        {
            // The revision is captured right after the read starts, when the synchronous part has
            // already incremented it, so it identifies this call's own request.
            var reading=ReadProductMetadataAsync(id,origin,page,filter);revision=productMetadataRevision;var result=await reading;
            // A later page change or list switch during the await makes this result stale; it is
            // dropped without touching the list state.
            if(!active||!productListOpen||installation!=posInstallation||productMenuId!=id||productListSource!=origin||revision!=productMetadataRevision)return false;
            productListState.ApplyWindow(result);productListPanel?.RefreshData();
            UiDiagnostics.Record("Product records window ready",result.Items.Count,Stopwatch.GetElapsedTime(start).TotalMilliseconds);return true;
        }
        catch(OperationCanceledException){if(active&&revision==productMetadataRevision)StatusError("Product List timed out · Try again");return false;}
        catch(Exception error){if(active&&revision==productMetadataRevision)StatusError("Product List unavailable · Try again");UiDiagnostics.Record("Product records window unavailable",error:error);return false;}
        finally{if(revision==productMetadataRevision){loadingProductList=false;QueueSaleState();}}
    }

    private void CancelProductPrefetch()
    {
        // Bumping the generation makes any in-flight prefetch discard its result when it
        // completes, even if its cancellation arrives late.
        productPrefetchGeneration++;productPrefetchQueued=false;productPrefetchRequest?.Cancel();
    }
    private void ResetProductPrefetch()
    {
        CancelProductPrefetch();productPrefetchDisabled=false;
    }
    private bool CanPrefetchProductRecords=>active&&productListOpen&&!Kiosk&&!layoutPreview&&!loadingProductList&&!alaCarte.Browsing&&!productPrefetchDisabled&&productMenuId is not null&&catalog is FirebirdPosCatalog&&posInstallation is not null&&productListState.IsWindowed;
    private void QueueProductPrefetch(int direction)
    {
        // The latest direction is always remembered; if a loop is already running it picks up the
        // queued flag instead of starting a second loop.
        if(direction==0)return;productPrefetchDirection=Math.Sign(direction);if(!CanPrefetchProductRecords)return;productPrefetchQueued=true;if(!productPrefetchRunning)PrefetchProductRecordsAsync();
    }
    private async Task PrefetchProductRecordsAsync()
    {
        productPrefetchRunning=true;
        try
        {
            while(productPrefetchQueued&&CanPrefetchProductRecords)
            {
                productPrefetchQueued=false;
                // Keeps fetching pages in one direction until the list state reports no further
                // page to prepare or prefetching becomes disallowed.
                while(CanPrefetchProductRecords&&productListState.TryGetPrefetchPage(productPrefetchDirection,out var page,out var boundary))
                {
                    // Everything the merge depends on is captured before the await so that any
                    // change while waiting can be detected afterwards.
                    var direction=productPrefetchDirection;var snapshot=productListState.Snapshot;var installation=posInstallation!;var source=(FirebirdPosCatalog)catalog!;var id=productMenuId!.Value;var origin=productListSource;var revision=productMetadataRevision;var generation=++productPrefetchGeneration;var start=Stopwatch.GetTimestamp();
                    ProductListWindowResult prefetched;
                    using var request=CancellationTokenSource.CreateLinkedTokenSource(productMetadataLifetime?.Token??CancellationToken.None);productPrefetchRequest=request;request.CancelAfter(TimeSpan.FromSeconds(15));
                    try
                    {
                        prefetched=await ProductListLoading.ReadAsync(token=>origin is null?source.MenuPrefetchPageAsync(id,installation.SectionTouch,page,snapshot.Filter,snapshot.Total,boundary,direction>0,token):source.MenuPrefetchPageAsync(origin,page,snapshot.Filter,snapshot.Total,boundary,direction>0,token),request.Token).WaitAsync(request.Token);
                        request.Token.ThrowIfCancellationRequested();
                    }
                    catch(Exception error)
                    {
                        // Failures disable prefetching until it is reset, but only when this fetch
                        // is still the current generation; superseded fetches just stop quietly.
                        if(generation==productPrefetchGeneration&&active){productPrefetchDisabled=true;UiDiagnostics.Record("Product background preparation stopped",error:error);}
                        break;
                    }
                    finally{if(ReferenceEquals(productPrefetchRequest,request))productPrefetchRequest=null;}
                    // Any change of generation, revision, list, catalog, installation or direction
                    // while fetching discards the page rather than merging it into a different
                    // list.
                    if(generation!=productPrefetchGeneration||revision!=productMetadataRevision||!CanPrefetchProductRecords||installation!=posInstallation||source!=catalog||productMenuId!=id||productListSource!=origin||direction!=productPrefetchDirection)break;
                    // The merge fails when the records no longer match the snapshot; prefetching
                    // then stays off instead of retrying against inconsistent data.
                    if(!productListState.TryMergePrefetchedPage(snapshot,prefetched,direction>0)){productPrefetchDisabled=true;UiDiagnostics.Record("Product background preparation rejected changed records");break;}
                    // The merged window becomes the prepared records so that moving onto a
                    // neighbouring page can be served without a new read.
                    preparedProductRecords=new(ProductMetadataKey(id,origin),productListState.Snapshot,DateTime.UtcNow);
                    productListPanel?.RefreshPreparedNeighbors();QueueSaleState();UiDiagnostics.Record("Product records prepared in background",prefetched.Items.Count,Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                }
            }
        }
        catch(Exception error){productPrefetchDisabled=true;UiDiagnostics.Record("Product background preparation stopped",error:error);}
        finally{productPrefetchRunning=false;}
    }
    internal static async Task VerifyProductViewport(Window owner,IReadOnlyList<PosMenu> items,string[] paths,string folder)
    {
        var original=owner.Page;var measures=new List<object>();
        try
        {
#if WINDOWS
            foreach(var size in new (int,int)[]{(1024,768),(1920,1080),(2560,1440)})
            {
                var page=new Pos01Page(new CashierIdentity(1,"LAYOUT TEST",0),1,"layout-only",static()=>{},null,null,null){layoutPreview=true,productListOpen=true};
                page.productListState.Load(items);page.productImages=paths.ToDictionary(x=>x,x=>x);
                owner.Page=page;((Microsoft.UI.Xaml.Window)owner.Handler.PlatformView).AppWindow.Resize(new Windows.Graphics.SizeInt32(size.Item1,size.Item2));
                // The delay lets the resized window lay out before input is locked and
                // measurements are taken.
                await Task.Delay(700);page.root.InputTransparent=true;page.UnbindKeyboard();page.productListPanel.LockPreviewInput();
                var initialHeight=page.productListPanel.Height;
                // Walks to the first page, then the last, then back to the first, measuring each
                // time so that both directions of paging are checked.
                foreach(var last in new[]{false,true,false})
                {
                    while(page.productListState.Page!=(last?page.productListState.PageCount-1:0))await page.productListPanel.PreviewMove(last?1:-1);
                    await Task.Delay(150);var panel=page.productListPanel;var rect=panel.PreviewBounds();
                    measures.Add(new{Width=size.Item1,Last=last,Height=panel.Height,InitialHeight=initialHeight,Bounds=rect});
                    // The panel may not change height by more than 2 units, and the preview bounds
                    // must stay within it, allowing half a unit of rounding.
                    if(Math.Abs(initialHeight-panel.Height)>2||rect.Bottom>panel.Height+.5||rect.Top<0)throw new InvalidOperationException("Product pagination escaped the fixed viewport at "+size.Item1);
                    if(last&&size.Item1==1024)await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)((IElementHandler)page.Handler).PlatformView!,folder,$"last-page-{size.Item1}.png");
                }
                await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)((IElementHandler)page.Handler).PlatformView!,folder,$"full-products-{size.Item1}.png");
            }
#endif
            await File.WriteAllTextAsync(Path.Combine(folder,"viewport-bounds.json"),System.Text.Json.JsonSerializer.Serialize(measures,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
        }
        finally{owner.Page=original;}
    }

    internal void AttachNavigationCover(SaleNavigationCover cover)
    {
        saleNavigationCover=cover;
    }
    private void ReportSalePreparation(SalePreparationStage stage)
    {
        salePreparationStage=stage;salePreparing?.Report(stage);saleNavigationCover?.Report(stage);
    }
    private void RecordCartAddition(IReadOnlySet<Guid> previous)
    {
        cartAdditionSequence++;cartAdditionSale=session?.Current.Header.SaleId;
        // Draft lines (Borrador 1) are never counted; when nothing new was created, the
        // highlighted lines stand in as the addition.
        var created=lines.Where(x=>!previous.Contains(x.LineId)&&x.Borrador!=1).ToArray();
        cartAdditionIdentities=(created.Length==0?lines.Where(x=>highlightedCartLines.Contains(x.Noline)&&x.Borrador!=1):created).Select(x=>x.LineId.ToString()).ToArray();
    }
    private SalePreparationView CreateSalePreparation()
    {
        salePreparing?.Stop();return salePreparing=new SalePreparationView(appearance,salePreparationStage);
    }
    private void ParkPreparingSaleWeb()
    {
        // An unpainted web view is moved at least 4096 units off to the left, and more on wide
        // windows, so it stays hidden while still being laid out.
        if(saleWeb is {} web&&!saleWebPainted)web.TranslationX=-Math.Max(4096,Math.Max(Width,web.Width)+64);
    }
    private void SaleWebHandlerChanged(object? sender,EventArgs args)
    {
        // Matches the native WebView2 background to the page colour, converting MAUI's 0 to 1
        // channels to bytes, so no differently coloured background shows before content paints.
#if WINDOWS
        if(saleWeb?.Handler?.PlatformView is WebView2 web){var color=BackgroundColor;web.DefaultBackgroundColor=Windows.UI.Color.FromArgb(255,(byte)Math.Round(color.Red*255),(byte)Math.Round(color.Green*255),(byte)Math.Round(color.Blue*255));}
#endif
    }
    private void ObserveSaleModels()
    {
        // Handlers are detached and the list cleared first, so repeated calls never subscribe the
        // same element twice.
        foreach(var item in saleObserved) item.PropertyChanged-=SaleModelChanged;saleObserved.Clear();
        foreach(var item in new BindableObject?[]{hint,subtotalLabel,taxLabel,balanceLabel,balanceTitleLabel,discountLabel,ebtLabel,wicLabel,depositLabel,saleModeLabel,customerLabel,weightLabel,deviceLabel,clockLabel,checkoutNotice,checkoutMessage,checkoutAction}.OfType<BindableObject>().Concat(standardTaxLabels.Values).Concat(dualSummaryLabels.Values.SelectMany(pair=>new[]{pair.Cash,pair.Credit})).Distinct())
        {saleObserved.Add(item);item.PropertyChanged+=SaleModelChanged;}
        foreach(var item in saleLayoutObserved) item.SizeChanged-=SaleLayoutChanged;saleLayoutObserved.Clear();
        foreach(var item in new[]{root,saleWeb,normalRight,normalRight?.Parent as VisualElement}.OfType<VisualElement>().Concat(root.Children.OfType<VisualElement>()).Distinct())
        {saleLayoutObserved.Add(item);item.SizeChanged+=SaleLayoutChanged;}
    }
    private void SaleLayoutChanged(object? sender,EventArgs args){ParkPreparingSaleWeb();QueueSaleState();}
    private SaleRect? SaleBounds(VisualElement? view)
    {
        if(view is null||view.Width<=0||view.Height<=0||saleWeb is null)return null;
        // Bounds are taken relative to the web view's native element and then shifted by its
        // translation; a transform that throws ArgumentException gives no bounds.
#if WINDOWS
        if(view.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement source&&saleWeb.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement container&&source.ActualWidth>0&&source.ActualHeight>0)
        {try{var point=source.TransformToVisual(container).TransformPoint(new());return new(point.X+saleWeb.TranslationX,point.Y+saleWeb.TranslationY,source.ActualWidth,source.ActualHeight);}catch(ArgumentException){return null;}}
#endif
        return null;
    }
    private object CaptureSaleLayout()
    {
        var shell=root.Children.OfType<ControlsColumnCount>().FirstOrDefault(x=>ControlsColumnCount.GetRow(x)==1);
        var header=root.Children.OfType<View>().FirstOrDefault(x=>ControlsColumnCount.GetRow(x)==0);
        var footer=root.Children.OfType<View>().FirstOrDefault(x=>ControlsColumnCount.GetRow(x)==2);
        var left=shell?.Children.OfType<ControlsColumnCount>().FirstOrDefault(x=>ControlsColumnCount.GetColumn(x)==0);
        var headerRect=SaleBounds(header);var footerRect=SaleBounds(footer);var saleRect=SaleBounds(shell);var leftRect=SaleBounds(left);var rightRect=SaleBounds(normalRight?.Parent as VisualElement)??SaleBounds(normalRight);
        var leftWidth=saleRect is not null&&shell is not null?PosSaleShortcutLayout.LeftWidth(saleRect.Width,saleRect.Height,shell.ColumnSpacing,factor,Width<=1200,showSaleShortcuts):0;
        // The split counts only when both measured column widths are within 1 unit of what the
        // shortcut layout expects.
        var split=saleRect is not null&&shell is not null&&leftRect is not null&&rightRect is not null&&Math.Abs(leftRect.Width-leftWidth)<=1&&Math.Abs(rightRect.Width-(saleRect.Width-shell.ColumnSpacing-leftWidth))<=1;
        return new{Measured=headerRect is not null&&footerRect is not null&&saleRect is not null&&leftRect is not null&&rightRect is not null&&split,WebWidth=saleWeb?.Width??0,WebHeight=saleWeb?.Height??0,HeaderRect=headerRect,FooterRect=footerRect,SaleRect=saleRect,LeftRect=leftRect,RightRect=rightRect};
    }
}
