/*
 * Runs cashier operations through one gate. RunSaleCommand refuses work while the cart isn't
 * ready, the window is closing or another command is pending. Otherwise it takes the semaphore,
 * disables the invoking button, runs the command, and turns failures into recorded sale failures
 * and notices. Afterwards it restores the line selection and interaction state. Add turns a
 * product tap or scan into such a command: quantity/price entry, product lookup with a timeout,
 * then the add and an optional rename. A missing code is handled only after the command has ended.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow:Window
{
    /// <summary>
    /// Completes with the clicked service, or null on Cancel or dismissal.
    /// RunContinuationsAsynchronously keeps the awaiting caller from running inline inside a
    /// button's click handler.
    /// </summary>
    private Task<OblaRo.Core.SaleService?>ChooseSaleService(OblaRo.Core.SaleService selected)
    {
        var answer=new TaskCompletionSource<OblaRo.Core.SaleService?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var content=new StackPanel{Margin=new Thickness(24)};
        content.Children.Add(Ui.Text("Service",28,true));
        // Starts as a no-op and is replaced by the closer that ShowEmbeddedCard returns; the
        // lambdas capture the variable, so clicks call the real closer.
        var close=new Action(()=>{});
        string[]labels=["Counter sale","To stay","To go"];
        var values=new[]{OblaRo.Core.SaleService.Counter,OblaRo.Core.SaleService.ToStay,OblaRo.Core.SaleService.ToGo};
        for(var i=0;i<labels.Length;i++)
        {
            // A fresh variable on each pass, so each button's lambda keeps its own service rather
            // than reading values[i] through the shared loop counter.
            var value=values[i];
            // Every button both completes the answer and closes the card; TrySetResult keeps a
            // second click or the dismiss callback from throwing once a result exists.
            var button=Ui.Button(labels[i],()=>{answer.TrySetResult(value);close();},value==selected?"blue":"slate",size:20d);
            button.Height=58;
            button.Margin=new Thickness(0,12,0,0);
            // Exposes the current choice to UI automation; the other buttons get an empty status.
            System.Windows.Automation.AutomationProperties.SetItemStatus(button,value==selected?"Selected":"");
            content.Children.Add(button);
        }
        var cancel=Ui.Button("Cancel",()=>{close();answer.TrySetResult(null);},"red",size:19);
        cancel.Height=55;
        cancel.Margin=new Thickness(0,18,0,0);
        content.Children.Add(cancel);
        // Dismissing the card without a button completes the answer with null, as Cancel does.
        close=ShowEmbeddedCard(content,480,()=>answer.TrySetResult(null),true);
        cancel.Focus();
        return answer.Task;
    }
    /// <summary>
    /// True from the moment a RunSaleCommand call increments the counter, including while it waits
    /// for the semaphore, until its finally block.
    /// </summary>
    private bool _working=>_pendingCommands!=0;
    /// <summary>
    /// Returns true only when the command finished without throwing. allowSavedSaleRecovery lets it
    /// run on a cart that isn't Ready and suppresses every notice.
    /// </summary>
    private async Task<bool>RunSaleCommand(Func<Task>command,bool preserveSelection=true,bool allowSavedSaleRecovery=false)
    {
        // The check and the increment run with no await between them, so a second call made while
        // one is pending returns false instead of queueing.
        if((!_cart.Ready&&!allowSavedSaleRecovery)||_closing||_working)return false;
        var origin=Ui.InvokingButton;
        _pendingCommands++;
        // Lets finally release only a slot this call actually took.
        var acquired=false;
        Guid?selected=null;
        try
        {
            await _commands.WaitAsync();
            acquired=true;
            Dispatch(ResetCartInteractions);
            if(origin is not null)Dispatch(()=>origin.IsEnabled=false);
            Dispatch(SetCommandInteraction);
            // Only the line id is kept; finally looks it up in the current Lines and reselects it
            // if it still exists.
            selected=((_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId);
            await command();
            return true;
        }
        catch(OblaRo.Connection.NamedOrderConnectionException exception)
        {
            _cart.RecordSaleFailure("cashier.connection",exception,"Local sale preserved; connection failure recorded.");if(!allowSavedSaleRecovery)Notice("Connection failed.");
            return false;
        }
        catch(OperationCanceledException)
        {
            // Cancellation, including Add's 15-second lookup timeout, is not recorded as a sale
            // failure.
            if(!allowSavedSaleRecovery)Notice("Canceled · Sale preserved");return false;
        }
        catch(Exception exception)
        {
            // Messages are shown verbatim only for InvalidOperationException, ArgumentException
            // and SaleConflictException; any other failure gets the generic text.
            _cart.RecordSaleFailure("cashier.command",exception,"Command failed; original local operation retained.");if(!allowSavedSaleRecovery)Notice(exception is InvalidOperationException or ArgumentException or OblaRo.Core.SaleConflictException?exception.Message:"The operation was not confirmed. Your saved sale was preserved; reopen the session if necessary.");
            return false;
        }
        finally
        {
            // Decremented before SetCommandInteraction runs below, so hit testing comes back on
            // once no command is pending.
            _pendingCommands--;
            if(acquired)_commands.Release();
            if(preserveSelection&&selected is { } id)Dispatch(()=>{var line=_cart.Lines.SingleOrDefault(x=>x.Calculated.LineId==id);if(line is not null)_cartGrid.SelectedItem=line;});
            if(origin is not null)Dispatch(()=>origin.IsEnabled=true);
            Dispatch(SetCommandInteraction);
            Dispatch(RefreshCartInteractionAvailability);
            Dispatch(QueueSaleFocus);
        }
    }
    /// <summary>Runs the action on the window's thread, at once when already there.</summary>
    private void Dispatch(Action action)
    {
        if(Dispatcher.CheckAccess())action();
        else Dispatcher.Invoke(action);
    }
    /// <summary>
    /// Blocks hit testing on the headers, main grid and left panel while a command is pending; the
    /// product viewport also stays blocked while a modal is open.
    /// </summary>
    private void SetCommandInteraction()
    {
        _normalHeader.IsHitTestVisible=_productHeader.IsHitTestVisible=_main.IsHitTestVisible=!_working;
        _left.IsHitTestVisible=!_working;
        _productViewport.IsHitTestVisible=!_working&&!_modal;
        SetRestaurantInteraction();
        RefreshProductPaging();
        RefreshMenuPaging();
    }
    /// <summary>
    /// Does nothing while a modal is open, a command is pending, no session is loaded or the cart
    /// isn't ready.
    /// </summary>
    private async void Add(PreviewProduct selection,OblaRo.Core.PosMenuNote?menuNote=null,bool returnMenu=false,bool normalizeScan=false,bool repeat=false)
    {
        if(_modal||_working||_original is null||!_cart.Ready)return;
        var requestedMenu=selection.Menu;
        // A menu entry with an empty code is a folder and is opened instead of added.
        if(requestedMenu is { Code.Length:0})
        {
            OpenProductFolder(requestedMenu);
            return;
        }
        // A '/' in the typed entry must parse as quantity/price or as a quantity prefix; otherwise
        // the entry is kept and the cashier is asked to finish it, as in 2/4.00.
        if(!normalizeScan&&_scanDigits.Contains('/')&&!TryQuantityPrice(_scanDigits,out _,out _)&&!TryQuantityPrefix(_scanDigits,out _))
        {
            Notice("Complete quantity/price, for example 2/4.00.");
            return;
        }
        // Session and sale id are captured before the awaits; the command throws
        // SaleConflictException if either has changed by the time it runs.
        var original=_original;
        var note=menuNote??_menuNotes.Capture();
        var saleId=_cart.Current.Header.SaleId;
        // A normalized scan uses only the pending quantity, with no price and no quantity/price
        // flag; other selections take all three from ReadMainEntry.
        var requested=normalizeScan?(_pendingQuantity,(decimal?)null,false):ReadMainEntry(_pendingQuantity);
        var requestedQuantity=requested.Item1;
        var requestedPrice=requested.Item2;
        var quantityPriceEntry=requested.Item3;
        // Cleared before the command runs, so the entry is consumed even when the command is
        // refused or fails.
        _pendingQuantity=0;ClearScan();
        // Set inside the command and handled after RunSaleCommand returns, so HandleMissingProduct
        // runs outside the semaphore.
        string?missingCode=null;
        await RunSaleCommand(async()=>
        {
            if(_original!=original||_cart.Current.Header.SaleId!=saleId)throw new OblaRo.Core.SaleConflictException("The sale changed during lookup. Select the item again.");
            _cart.RequireEditable();
            if(repeat)await _cart.RequireAuthorizationAsync(OblaRo.Core.PosOperation.RepeatItem);
            var lookupCode=selection.Code;
            if(normalizeScan)
            {
                // A recall code reopens a reference and ends the command; a rejected code throws,
                // and its message reaches the cashier.
                var scan=OblaRo.Core.PosBarcode.Prepare(lookupCode,original.Installation.Barcodes);
                if(scan.Recall){await _cart.RecallReferenceAsync(scan.Original);return;}
                if(!scan.Accepted)throw new InvalidOperationException("Invalid item code.");
                lookupCode=scan.Code;
            }
            // Linked to the window lifetime with a 15-second cap; either cancellation ends the
            // command as "Canceled · Sale preserved".
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var product=await Task.Run(()=>original.Catalog.FindAsync(lookupCode,original.Installation,timeout.Token),timeout.Token);
            if(product is null){missingCode=lookupCode;return;}
            // Quantity/price entry is refused for coupon-department products and for pay-in or
            // pay-out department products.
            if(quantityPriceEntry
                &&(OblaRo.Core.DepartmentCoupons.Matches(product,original.Installation.CouponDepartment)
                    ||OblaRo.Core.DepartmentCash.Direction(product.Department,original.Installation.PayinDepartment,original.Installation.PayoutDepartment)!=OblaRo.Core.DepartmentCashDirection.None))throw new InvalidOperationException("Quantity/price is available for sale items only.");
            if(await AddDepartmentProduct(product,lookupCode,requestedPrice))return;
            var entry=await PrepareOriginalProduct(product,lookupCode,note,requestedPrice,requestedQuantity,quantityPriceEntry);
            // No prepared entry means nothing is added, and no notice is shown.
            if(entry is null)return;
            var added=await _cart.AddPreparedAsync(entry);
            _refundNext=false;
            _menuNotes.Accepted(note);
            _cartGrid.SelectedItem=_cart.Lines.SingleOrDefault(x=>x.Calculated.LineId==added);
            if(_cartGrid.SelectedItem is not null)_cartGrid.ScrollIntoView(_cartGrid.SelectedItem);
            // For renamable products, the cashier is asked for a description that starts from the
            // line's current text; a null answer leaves it unchanged.
            if(product.Rename)
            {
                var line=_cartGrid.SelectedItem as PreviewLine;
                if(line is not null)
                {
                    var text=await ReadDescription(line.Calculated.Descrip);
                    if(text is not null)await _cart.RenameAddedAsync(added,text,product);
                }
            }
            Notice(entry.ZeroPrice is null?product.Name:"Item price saved · Catalog unchanged");
        },false);
        if(missingCode is not null){await HandleMissingProduct(original,saleId,missingCode);return;}
        // Returns to the main head page and first category page only if the session is still the
        // one captured above.
        if(returnMenu&&_original==original){_menuParent=_mainHeadPage;_categoryPage=0;RefreshOriginalMenus();}
    }
    /// <summary>
    /// Shows a menu as a product with price 0; the one-argument overload requires a loaded session.
    /// </summary>
    private static PreviewProduct Project(OblaRo.Core.PosMenu menu,OriginalPosSession original)=>new(menu.Id,menu.Name,0,original.PhotoPath(menu.Image),menu.Name){Code=menu.Code,Menu=menu};
    private PreviewProduct Project(OblaRo.Core.PosMenu menu)=>Project(menu,_original!);
}
