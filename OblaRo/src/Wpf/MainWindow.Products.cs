/*
 * Turns a product picked from the catalog into a prepared cart line. It checks the department,
 * tare, deposit and surcharge setup, then runs operator dialogs in a fixed order: age check,
 * weight or quantity, price, presentation, zero price and modifiers. After that it adjusts the
 * price for offers and surcharges. The dialogs defined here each hand their result back through a
 * TaskCompletionSource that the panel's buttons or close callback complete, so the caller simply
 * awaits the operator. Before building the line, the cart's sale id and revision are compared with
 * a snapshot taken at the start. The remaining members gate, queue and cancel background product
 * prefetch using shared window flags.
 */
using OblaRo.App;
using OblaRo.Core;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when the operator backs out of a required prompt and throws
    /// InvalidOperationException for setup problems. Price and quantity are overwritten step by
    /// step in this order: base presentation, quantity/price entry, weight, asked price,
    /// preselected or chosen presentation, price level, offer, surcharge and zero-price entry.
    /// Moving a step changes which value wins.
    /// </summary>
    private async Task<PreparedProductEntry?> PrepareOriginalProduct(PosProduct product,string lookupCode,PosMenuNote note,decimal? requestedPrice,decimal requestedQuantity,bool quantityPriceEntry=false)
    {
        // The cart snapshot is taken before any await, so the conflict check and the offer's line
        // count both refer to the sale as it stood when entry began.
        var original=_original!; var settings=original.Installation; var before=_cart.Current;
        // Coupon, pay-in and pay-out departments are refused here because they are not ordinary
        // sale items.
        if(DepartmentCoupons.Matches(product,settings.CouponDepartment)||
           DepartmentCash.Direction(product.Department,settings.PayinDepartment,settings.PayoutDepartment)!=DepartmentCashDirection.None)
            throw new InvalidOperationException("Use this department's original cash or coupon workflow; it is not an ordinary sale item.");
        // A TareId of 0 means no tare, giving 0. Any other id must match exactly one configured
        // tare. A missing tare list or a missing id leaves null and is rejected, and duplicate ids
        // make SingleOrDefault throw.
        var tareRatio=product.TareId==0?0:settings.Tares?.SingleOrDefault(x=>x.Id==product.TareId)?.Weight;
        if(tareRatio is null||tareRatio>0&&product.Deli==0)
            throw new InvalidOperationException("This item's tare is missing or assigned to an item that is not sold by weight. Review its original configuration.");
        // Items that carry an embedded price ignore the configured tare entirely.
        var enteredTare=product.EmbeddedPrice.HasValue?0:tareRatio.Value;
        // A DepositId of 0 is only an error if a nonzero id finds no match; the surcharge is
        // looked up by the product's section.
        var deposit=settings.Deposits?.SingleOrDefault(x=>x.Id==product.DepositId);
        var surcharge=settings.Surcharges?.SingleOrDefault(x=>x.Section==product.Section);
        if(product.SectionCharge>0&&surcharge is null)
            throw new InvalidOperationException("Reopen OblaRo to load this section's surcharge schedule.");
        if(product.DepositId!=0&&deposit is null)
            throw new InvalidOperationException("The item's configured container deposit was not found.");
        // When ValueFeeC is positive, the price level is ignored and the first presentation's
        // price is used as both Price and Vprice, with an empty name.
        var presentation=settings.ValueFeeC>0
            ? new ItemPresentation(product.Presentations[0].Price,product.Presentations[0].Price,1,"")
            : product.Presentation(settings.PriceLevel);
        // A requested quantity of zero or less counts as "not typed", so the quantity defaults to
        // 1 and hadQuantity stays false.
        var hadQuantity=requestedQuantity>0;
        var quantity=hadQuantity?requestedQuantity:1m;var price=presentation.Price;
        var splitPrice="";PosSplitOffer? configuredOffer=null,splitOffer=null;var splitUnits=0;
        // Quantity/price entry replaces both the price and Vprice with the typed price. Weighted
        // items are refused because their quantity comes from the scale.
        if(quantityPriceEntry&&requestedPrice is {} chosenPrice)
        {
            if(product.Deli!=0)
                throw new InvalidOperationException("Quantity/price is not available for weighted items.");
            price=chosenPrice;
            presentation=presentation with{Price=price,Vprice=price};
        }
        ZeroPriceChoice? zeroPrice=null; DateTimeOffset? ageAuthorizedAt=null;
        // Any of these conditions marks the line as special. Later steps can also set the flag: a
        // controlled choice, an offer, a zero price or a refund. A special line never goes through
        // the plain line-by-line path in the return.
        var special=product.AskQuantity||product.AskPrice||product.Deli!=0||
                    hadQuantity||product.SelectedPresentation!=0||settings.PriceLevel>1||
                    surcharge is not null;
        // A verified age is cached for the day. A new date resets it to 0, and later items whose
        // MinimumAge is at most the cached age skip the check.
        var today=DateOnly.FromDateTime(DateTime.Today);
        if(_ageVerifiedOn!=today) _verifiedAge=0;
        var ageApproved=!settings.AskAge||product.MinimumAge<=_verifiedAge;
        if(!ageApproved)
        {
            var ageApproval=await VerifyAge(product);
            // Cancelling the age check clears the cache. A manager authorization approves this
            // item only and leaves the cached age unchanged.
            if(ageApproval is null) { _verifiedAge=0; return null; }
            if(ageApproval.ManagerAuthorizedAt is null)
            {
                _verifiedAge=ageApproval.Age;
                _ageVerifiedOn=today;
            }
            ageAuthorizedAt=ageApproval.ManagerAuthorizedAt;
            ageApproved=true;
        }
        decimal? netWeight=null;
        // For a weighted item with an embedded price, that value is treated as a total and the
        // quantity is derived as total divided by unit price at 4 places. For example, 6.00 at
        // 2.50 gives 2.4. With a zero unit price, the quantity becomes 1 and the embedded value
        // becomes the price.
        if(product.Deli!=0)
        {
            if(product.EmbeddedPrice is {} embeddedWeight)
            {
                quantity=price==0?1m:Pos01Calculator.Numeric(embeddedWeight/price,4);
                if(price==0) price=embeddedWeight;
            }
            else
            {
                var liveWeight=_stationDevices?.ReadWeight();
                // A live scale reading counts only if it is usable right now; otherwise 0 is
                // passed to the weight plan.
                var scaleWeight=liveWeight?.IsUsable(DateTimeOffset.UtcNow)==true?
                    liveWeight.Gross:0m;
                var weightPlan=PosWeightEntry.Plan(settings.ScannerMode,
                    settings.ScaleMode,product.AskPrice,price,scaleWeight,requestedPrice);
                price=weightPlan.InitialPrice;
                if(requestedPrice.HasValue)
                    presentation=presentation with{Vprice=price};
                // The current weight is accepted without a dialog only when the plan allows it and
                // the weight exceeds the tare. A nonzero plan mode makes the dialog poll the live
                // scale.
                if(weightPlan.AcceptCurrentWeight&&
                   weightPlan.InitialWeight>enteredTare)
                {
                    quantity=PosTare.NetWeight(weightPlan.InitialWeight,enteredTare);
                }
                else
                {
                    var weight=await ReadWeight(product.Name,original.PhotoPath(product.Image),
                        enteredTare,price,weightPlan.Mode!=default,
                        weightPlan.AllowsPriceEntry);
                    if(weight is null)
                        return null;
                    quantity=weight.Weight;
                    price=weight.Price;
                    presentation=presentation with{Vprice=price};
                }
            }
            // The net weight is kept so it can be restored at the end, after the presentation and
            // price-level steps below have reset the quantity to 1.
            netWeight=quantity;
        }
        else if(product.AskQuantity&&!hadQuantity)
        {
            // The quantity prompt appears only for AskQuantity items when no quantity was typed
            // beforehand.
            var answer=await ReadNumber("Quantity",PosNumericMode.Quantity,product.Name,0m,0m,false,99_999.99m,true,true);
            if(answer is null) return null;quantity=answer.Value;
        }
        if(product.Deli==0&&product.AskPrice&&!quantityPriceEntry)
        {
            // A typed price is used only if it is at least the absolute cost. Otherwise the prompt
            // opens with that same absolute cost as its lower value.
            if(requestedPrice is {} typedPrice&&typedPrice>=Math.Abs(product.Cost))
            {
                price=typedPrice;
            }
            else
            {
                var answer=await ReadNumber("Price",PosNumericMode.Price,product.Name,price,
                    Math.Abs(product.Cost),false,99_999.99m,false,true);
                if(answer is null) return null;
                price=answer.Value;
            }
        }
        // A preselected presentation from 2 to 5 maps to the zero-based list. For example, 3 maps
        // to Presentations[2]. It is used only if its price is nonzero, and it forces the quantity
        // to 1.
        if(settings.ValueFeeC<=0 && product.SelectedPresentation is >= 2 and <= 5 && !product.Controlled &&
           product.Presentations[product.SelectedPresentation-1].Price!=0)
        {
            presentation=product.Presentations[product.SelectedPresentation-1];
            price=presentation.Price;quantity=1m;
        }
        if(settings.ValueFeeC<=0 && product.Controlled&&settings.PriceLevel==1&&product.SelectedPresentation==0)
        {
            // ChoosePresentation returns a zero-based index, so it indexes the list directly.
            var index=await ChoosePresentation(product);
            if(index is null) return null;
            presentation=product.Presentations[index.Value];price=presentation.Price;quantity=1m;special=true;
        }
        else if(settings.PriceLevel>1 && !product.AskQuantity && !product.AskPrice && product.SelectedPresentation==0)
        {
            presentation=settings.ValueFeeC>0
                ? new ItemPresentation(product.Presentations[0].Price,product.Presentations[0].Price,1,"")
                : product.Presentation(settings.PriceLevel);
            price=presentation.Price; quantity=1m;
        }
        if(netWeight is {} finalWeight) quantity=finalWeight;
        // An offer lookup runs on the thread pool with a 15-second timeout linked to the window
        // lifetime, so a timeout surfaces as a cancellation exception. NextPrice is given how many
        // lines for the same product id were already in the snapshot.
        if(product.HasOffer&&product.EmbeddedPrice is null)
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            configuredOffer=await Task.Run(()=>original.Catalog.OfferAsync(product.Id,timeout.Token),
                timeout.Token);
            if(configuredOffer is not null)
            {
                price=configuredOffer.NextPrice(before.Lines.Count(x=>x.Id==product.Id));
                presentation=presentation with{Vprice=price};
                splitPrice=configuredOffer.SplitPrice;
                special=true;
                // A split offer is kept only for a typed, non-weighted quantity above 1. Its unit
                // count truncates the quantity, so 3 becomes 3 units.
                if(hadQuantity&&product.Deli==0&&quantity>1m)
                {
                    splitOffer=configuredOffer;
                    splitUnits=(int)quantity;
                }
            }
        }
        // The surcharge runs after the offer, so it applies to the offer price too. It uses the
        // local time of day and stores the price at 2 places and Vprice at 5.
        if(surcharge is not null)
        {
            var at=TimeOnly.FromDateTime(DateTime.Now);
            price=Pos01Calculator.Numeric(surcharge.Apply(price,at),2);
            presentation=presentation with
            {
                Vprice=Pos01Calculator.Numeric(surcharge.Apply(presentation.Vprice,at),5)
            };
        }
        // The zero-price prompt appears only for non-weighted lines at price 0 without a split
        // price. Cancelling or entering 0 keeps the zero price and entry continues.
        if(settings.AskZeroPrice&&product.Deli==0&&price==0&&splitPrice.Length==0)
        {
            var entered=await ReadNumber("Set item price",PosNumericMode.Price,product.Name,0m,
                Math.Abs(product.Cost),false,99_999.99m,false,true);
            if(entered is {} chosenZeroPrice&&chosenZeroPrice>0)
            {
                zeroPrice=ZeroPriceChoice.Create(product,settings.Taxes,chosenZeroPrice);
                price=zeroPrice.Price;
                presentation=presentation with{Vprice=zeroPrice.Vprice};
                special=true;
            }
        }
        PosModifierCatalog? modifiers=null;IReadOnlyList<string>? choices=null;
        IReadOnlyDictionary<string,int>? extraCounts=null;
        IReadOnlyDictionary<string,decimal>? extraPrices=null;
        // Modifiers load only for non-weighted items, under the same 15-second linked timeout.
        if(product.Deli==0)
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            modifiers=await Task.Run(()=>original.Catalog.LoadModifiersAsync(product.Id,
                timeout.Token),timeout.Token);
            if(modifiers.Groups.Count>0)
            {
                // An item with modifier groups needs a whole quantity from 1 to 99. For example,
                // 2.5 or 100 throws before the modifier dialog opens.
                if(quantity<1m||quantity>99m||quantity!=decimal.Truncate(quantity))
                    throw new InvalidOperationException(
                        "Choose a whole quantity from 1 to 99 for an item with modifiers.");
                if(ModifierExtraRequests.Enabled(modifiers))
                {
                    extraPrices=await Task.Run(
                        ()=>original.Catalog.LoadModifierExtraUnitPricesAsync(
                            modifiers,timeout.Token),timeout.Token);
                }
                var choice=await ChooseModifiers(product.Name,product.Image,modifiers,quantity,null,true,
                    null,null,extraPrices);
                if(choice is null) return null;
                // The modifier dialog can change the quantity; dropping back to 1 discards the
                // split offer chosen earlier.
                quantity=choice.Quantity;choices=choice.Keys;extraCounts=choice.ExtraCounts;
                if(quantity==1m) splitOffer=null;
            }
        }
        // Every await above gave the cart a chance to change. A different original, sale id or
        // revision means the snapshot is stale, so entry stops with SaleConflictException.
        if(_original!=original||_cart.Current.Header.SaleId!=before.Header.SaleId||
           _cart.Current.Header.Revision!=before.Header.Revision)
            throw new SaleConflictException("The sale changed during product entry. Select the item again.");
        // The description is prefixed with the presentation name and trimmed, so an empty
        // presentation name leaves just the product name. A guest is assigned only while
        // restaurant mode is active.
        var line=product.Line(quantity,price,presentation,deposit) with
        {
            Descrip=(presentation.Name+" "+product.Name).Trim(),Splitprice=splitPrice,
            Cparent=note.Text,Tweight=enteredTare,AgeAuthorizedAt=ageAuthorizedAt,
            RestaurantGuest=RestaurantActive
                ? RestaurantGuestSelection.ForEntry(before,_restaurantGuest)
                : 0
        };
        if(modifiers is not null) RememberRestaurantTrack(modifiers);
        // When the refund flag is set, the line is marked as a refund, its description is
        // prefixed, and it becomes special.
        if(_refundNext)
        {
            line=line with{Refund=1,Descrip="* REFUND * "+line.Descrip};
            special=true;
        }
        // The line-by-line flag follows two rules. With a positive ValueFeeC it is true for every
        // non-weighted line. Otherwise it needs the LineByLine setting and a line that is not
        // special.
        return new(before.Header.SaleId,before.Header.Revision,product,lookupCode,line,
            settings.ValueFeeC>0
                ? line.Deli==0
                : settings.LineByLine && !special,
            modifiers,choices,configuredOffer,splitOffer,splitUnits,zeroPrice,ageApproved)
        {
            ModifierExtraCounts=extraCounts,
            ModifierExtraPrices=extraPrices
        };
    }
    /// <summary>
    /// Buttons are labelled from 1 but complete the task with the zero-based index, while closing
    /// the panel completes it with null. TrySetResult lets whichever completes first win.
    /// Continuations run asynchronously so the awaiting code does not run inside the click handler.
    /// </summary>
    private Task<int?> ChoosePresentation(PosProduct product)
    {
        var answer=new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel=new StackPanel();
        for(var i=0;i<product.Presentations.Count;i++)
        {
            var index=i;var item=product.Presentations[i];
            var button=Ui.Button($"{i+1}. {item.Name}   ${Ui.Money(item.Price)}",
                ()=>{answer.TrySetResult(index);_closeUtility?.Invoke();},"slate",size:20);
            button.MinHeight=64;button.Margin=new(0,0,0,8);panel.Children.Add(button);
        }
        ShowUtility("Choose presentation",panel,()=>answer.TrySetResult(null),600,true,true,false);
        return answer.Task;
    }

    /// <summary>
    /// The department name comes from the receipt format, falling back to "Department N". The
    /// panel's master-authorization button runs the catalog check on the thread pool, and the panel
    /// is disposed once an answer arrives.
    /// </summary>
    private async Task<AgeApproval?> VerifyAge(PosProduct product)
    {
        var original=_original!;
        var answer=new TaskCompletionSource<AgeApproval?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var departmentName=original.Installation.ReceiptFormat.Departments?.GetValueOrDefault(
            product.Department)??"Department "+product.Department;
        using var panel=new AgeVerificationPanel(product.Name,product.MinimumAge,departmentName,
            ()=>RequestMasterAuthorization("Age verification · this item only",
                (code,token)=>Task.Run(()=>original.Catalog.AuthorizeMasterAsync(code,token),token)));
        panel.Completed += value=>{answer.TrySetResult(value);_closeUtility?.Invoke();};
        ShowUtility("Age verification",panel,()=>answer.TrySetResult(null),700,false,true,true);
        return await answer.Task;
    }

    /// <summary>
    /// Shows a password keypad and completes with true only after the supplied check approves the
    /// code. Escape or closing the panel completes with false.
    /// </summary>
    private Task<bool> RequestMasterAuthorization(string title,
        Func<string,CancellationToken,Task<bool>> authorize)
    {
        var answer=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var lifetime=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var busy=false;var finished=false;
        var grid=Ui.Grid("60,Auto,272,54","*",gap:10);
        var password=new PasswordBox{MaxLength=20,FontSize=26};
        Ui.Put(grid,password,0,0,1,1);
        var message=Ui.Text("Enter the store master password",16,false,"Muted");
        Ui.Put(grid,message,1,0,1,1);
        var keypad=Ui.Grid("*,*,*,*","*,*,*",6);
        // Keys fill a 4x3 grid by index. For example, "Clear" at index 9 lands in row 3, column 0,
        // and "Del" at index 11 in row 3, column 2.
        foreach(var (key,index) in new[]{"7","8","9","4","5","6","1","2","3","Clear","0","Del"}
            .Select((key,index)=>(key,index)))
            Ui.Put(keypad,Ui.Button(key,()=>
            {
                if(key=="Clear") password.Clear();
                else if(key=="Del")
                {
                    // Del removes only the last character and does nothing on an empty password.
                    if(password.Password.Length>0) password.Password=password.Password[..^1];
                }
                else password.Password+=key;
            },key=="Clear"?"red":"slate",size:24),index/3,index%3,1,1);
        Ui.Put(grid,keypad,2,0,1,1);
        Button? submit=null;void Finish(bool approved)
        {
            // The finished flag makes the result, the token disposal and the close run once, even
            // if Escape, close and approval all fire.
            if(finished) return;finished=true;answer.TrySetResult(approved);lifetime.Dispose();
            _closeUtility?.Invoke();
        }
        async Task Submit()
        {
            // The busy flag and the disabled inputs stop a second check from starting while one is
            // still running.
            if(busy||finished) return;busy=true;password.IsEnabled=false;submit!.IsEnabled=false;
            message.Text="Checking the master password…";
            var code=password.Password.Trim();
            try
            {
                if(await authorize(code,lifetime.Token)) Finish(true);
                else
                {
                    // A rejected password clears the box and re-enables entry so the operator can
                    // retry.
                    message.Text="Invalid master password.";password.Clear();
                    password.IsEnabled=true;submit!.IsEnabled=true;busy=false;password.Focus();
                }
            }
            catch(OperationCanceledException) when(lifetime.IsCancellationRequested)
            {
                // A cancellation caused by the linked lifetime ends Submit quietly and leaves the
                // panel as it is.
                return;
            }
            catch(Exception ex)
            {
                // Any other failure shows its message in the error brush and re-enables entry.
                message.Foreground=(System.Windows.Media.Brush)Application.Current.Resources[
                    "ErrorBrushAccess"];message.Text=ex.Message;password.IsEnabled=true;
                submit!.IsEnabled=true;busy=false;
            }
        }
        submit=Ui.Button("Enter",()=>_=Submit(),"green",size:22);
        Ui.Put(grid,submit,3,0,1,1);
        password.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Enter)_=Submit();
            else if(e.Key==System.Windows.Input.Key.Escape)Finish(false);};
        ShowUtility(title,grid,()=>Finish(false),480,true,true,false);password.Focus();return answer.Task;
    }

    private Task<WeightChoice?> ReadWeight(string product,string? imagePath,decimal tare,decimal price,
        bool useLiveScale=false,bool allowsPriceEntry=false)
    {
        // The tare must be at least 0, below 999 and have at most 4 decimals; otherwise the method
        // throws before any UI is built.
        if(tare<0||tare>=999||tare!=Pos01Calculator.Numeric(tare,4))
            throw new ArgumentException("The configured tare weight is invalid.");
        var answer=new TaskCompletionSource<WeightChoice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel=Ui.Grid("Auto,130,Auto,Auto,52,Auto,Auto,50,Auto,Auto,52,46","*",gap:7);
        Ui.Put(panel,Ui.Text(product,23,true,"Ink"),0,0,1,1);
        var photo=new Image{Height=130,Stretch=Stretch.Uniform};
        var photoFrame=new Border{Height=130,Background=Brushes.White,Child=photo};
        photoFrame.Visibility=string.IsNullOrWhiteSpace(imagePath)?Visibility.Collapsed:Visibility.Visible;
        Ui.Put(panel,photoFrame,1,0,1,1);
        var imageActive=true;
        if(photoFrame.Visibility==Visibility.Visible)
            _=Task.Run(()=>LoadPosterImage(imagePath!)).ContinueWith(loaded=>
            {
                // The photo decodes on the thread pool. The load then polls every 25 ms, for about
                // 3 seconds at most, until the download starts or finishes. The image is shown
                // only while imageActive is true, so a closed dialog is never updated.
                if(!imageActive||loaded.Result is not {} preview) return;
                var stream=new TaskCompletionSource();preview.Freeze();
                preview.DownloadCompleted+=(_,_)=>stream.TrySetResult();
                preview.DownloadFailed+=(_,e)=>stream.TrySetException(e.ErrorException??
                    new InvalidDataException("The product photo could not be loaded."));
                for(var waited=0;waited<3000&&!preview.IsDownloading&&
                    !stream.Task.Wait(TimeSpan.FromMilliseconds(25));waited+=25);
                if(imageActive&&(preview.IsDownloading||stream.Task.Wait(TimeSpan.FromMilliseconds(25))))
                    Dispatcher.Invoke(()=>{if(imageActive){photo.Source=preview;photoFrame.Visibility=Visibility.Visible;}},
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            },TaskScheduler.Default);
        var priceGrid=Ui.Grid("Auto","*,*");
        Ui.Put(priceGrid,Ui.Text("Price / lb",18,false,"Muted"),0,0,1,1);
        var priceLabel=Ui.Text("$"+Ui.Money(price),21,true,"Ink");priceLabel.TextAlignment=TextAlignment.Right;Ui.Put(priceGrid,priceLabel,0,1,1,1);
        Ui.Put(panel,priceGrid,2,0,1,1);
        var caption=Ui.Text(useLiveScale?"Waiting for a scale response…":"Manual gross weight (lb)",16,false,"Ink");
        Ui.Put(panel,caption,3,0,1,1);
        var input=new TextBox{MaxLength=9,FontSize=28,TextAlignment=TextAlignment.Right,IsReadOnly=useLiveScale};
        Ui.Put(panel,input,4,0,1,1);
        var tareLabel=Ui.Text("Container tare   "+tare.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture)+" lb",
            16,false,"Muted");tareLabel.Visibility=tare>0?Visibility.Visible:Visibility.Collapsed;
        Ui.Put(panel,tareLabel,5,0,1,1);
        var net=Ui.Text("Net weight   0.0000 lb",17,true,"Accent");net.Visibility=tare>0?Visibility.Visible:
            Visibility.Collapsed;Ui.Put(panel,net,6,0,1,1);
        decimal? chosen=null;Button? accept=null;
        var total=Ui.Text("$0.00",28,true,"Ink");var manual=!useLiveScale;var usable=false;var finished=false;
        var editing=false;DispatcherTimer? timer=null;
        // The action row has two columns when price entry is allowed and one otherwise.
        var actions=Ui.Grid("58",allowsPriceEntry?"*,*":"*");
        if(allowsPriceEntry)
        {
            // Both change buttons stop the scale timer, switch to manual editing, clear the chosen
            // weight and show the accept button disabled until the input validates.
            Ui.Put(actions,Ui.Button("Change Price",()=>{editing=true;timer?.Stop();StopScale();manual=true;
                usable=false;chosen=null;input.IsReadOnly=false;caption.Text="Enter the new item price";
                input.Text=priceLabel.Text.Trim().TrimStart('$');input.Focus();input.CaretIndex=input.Text.Length;
                accept.Content="Save Price";accept.IsEnabled=false;accept.Opacity=.5;accept.Visibility=Visibility.Visible;},
                "purple",size:16),0,0,1,1);
            Ui.Put(actions,Ui.Button("Change Weight",()=>{editing=true;timer?.Stop();StopScale();manual=true;
                usable=false;chosen=null;input.IsReadOnly=false;caption.Text="Manual gross weight (lb)";
                input.Text="";input.Focus();accept.Content="Choose";accept.IsEnabled=false;accept.Opacity=.5;
                accept.Visibility=Visibility.Visible;},"blue",size:16),0,1,1,1);
        }
        else
        {
            Ui.Put(actions,Ui.Button("Change Weight",()=>{editing=true;
                timer?.Stop();StopScale();manual=true;usable=false;chosen=null;
                input.IsReadOnly=false;caption.Text="Manual gross weight (lb)";input.Text="";
                input.Focus();accept.Content="Choose";accept.IsEnabled=false;
                accept.Opacity=.5;accept.Visibility=Visibility.Visible;},
                "blue",size:16),0,0,1,1);
        }
        Ui.Put(panel,actions,7,0,1,1);
        var finalPrice=Ui.Grid("Auto","*,*");
        Ui.Put(finalPrice,Ui.Text("Final Price",19,true,"Ink"),0,0,1,1);total.TextAlignment=TextAlignment.Right;
        Ui.Put(finalPrice,total,0,1,1,1);Ui.Put(panel,finalPrice,8,0,1,1);
        var automatic=Ui.Text("Stable weight is added automatically",15,false,"Accent");
        automatic.Visibility=manual?Visibility.Collapsed:Visibility.Visible;
        Ui.Put(panel,automatic,9,0,1,1);
        // The result re-parses the input and the shown price label. A net weight is returned only
        // if a weight was chosen and the gross exceeds the tare; otherwise the result is null.
        accept=Ui.Button("Choose",()=>{usable=false;chosen=net!.Tag as decimal?;finished=true;StopScale();
            answer.TrySetResult(chosen!=null&&Process(input.Text,price,priceLabel.Text,out var weight,out var value)&&weight>tare?
                new WeightChoice(PosTare.NetWeight(weight,tare),value):null);_closeUtility?.Invoke();},"green",size:18);
        accept.IsEnabled=false;accept.Opacity=.5;accept.Visibility=manual?Visibility.Visible:Visibility.Collapsed;Ui.Put(panel,accept,10,0,1,1);
        var cancel=Ui.Button("Exit",()=>{usable=false;finished=true;StopScale();answer.TrySetResult(null);_closeUtility?.Invoke();},"red",size:16);Ui.Put(panel,cancel,11,0,1,1);
        input.TextChanged+=(_,_)=>Process(input.Text,price,priceLabel!.Text,out _,out _);
        // Enter clicks the accept button only while it is enabled, and Escape always clicks Exit.
        input.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Enter&&accept.IsEnabled)accept.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));else if(e.Key==System.Windows.Input.Key.Escape)cancel.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));};
        if(useLiveScale)
        {
            // While live, the scale is polled every 100 ms. Editing makes every reading unusable,
            // so manual entry is not overridden.
            timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
            timer.Tick+=(_,_)=>
            {
                var reading=_stationDevices?.ReadWeight();
                usable=!editing&&reading?.IsUsable(DateTimeOffset.UtcNow)==true;
                var gross=usable?reading!.Gross:-1;
                if(manual)
                {
                    // In manual mode, a usable reading switches back to automatic capture.
                    // Otherwise the accept button is recomputed from the typed text on each tick.
                    if(usable)
                    {
                        manual=false;input.IsReadOnly=true;automatic.Visibility=Visibility.Visible;
                        accept.Visibility=Visibility.Collapsed;
                    }
                    else
                    {
                        accept.IsEnabled=reading!=null&&Process(input.Text,price,priceLabel.Text,
                            out var weight,out var value)&&weight>tare;
                        accept.Opacity=accept.IsEnabled?1:.5;return;
                    }
                }
                // A gross at or below the tare, or the -1 marker for an unusable reading, clears
                // the choice and shows the waiting message.
                if(gross<=tare||gross<0)
                {
                    chosen=null;net.Tag=null;accept.IsEnabled=false;accept.Opacity=.5;
                    total.Text="$0.00";
                    caption.Text="Waiting for the scale to become stable";return;
                }
                var quantity=PosTare.NetWeight(gross,tare);
                // The displayed total is net times unit price at 2 places. For example, 1.5 lb at
                // 2.00 gives $3.00.
                var display=Pos01Calculator.Numeric(quantity*price,2);
                chosen=quantity;net.Tag=quantity;net.Text="Net weight   "+quantity.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture)+" lb";
                input.Text=gross.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture);priceLabel.Text="$"+Ui.Money(price);total.Text="$"+Ui.Money(display);
                caption.Text="Stable weight found · net weight calculated";
                accept.IsEnabled=true;accept.Opacity=1;
            };timer.Start();
        }
        // Closing the utility panel completes the task with null and stops polling.
        ShowUtility("",panel,()=>{usable=false;finished=true;StopScale();answer.TrySetResult(null);},420,false,true,false);
        input.Focus();return answer.Task;
        System.Windows.Media.Imaging.BitmapSource? LoadPosterImage(string path)
        {
            try{return Ui.Bitmap(path,520);}
            catch(Exception){return null;}
        }
        void StopScale()
        {
            timer?.Stop();
            // imageActive is cleared only once the dialog is finished, so switching to manual
            // entry does not cancel the photo.
            if(finished) imageActive=false;
        }
        bool Process(string text,decimal unitPrice,string priceText,out decimal weight,out decimal value)
        {
            // The unit price is read back from the label and falls back to the passed price if the
            // label does not parse.
            value=decimal.TryParse(priceText.Trim().TrimStart('$'),System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,out var shown)?shown:unitPrice;
            // The weight must parse with only a decimal point allowed, so signs and thousands
            // separators fail, and it may have at most 4 decimals.
            var parsed=decimal.TryParse(text.Trim(),System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,out weight)&&weight==Pos01Calculator.Numeric(weight,4);
            decimal? quantity=null;
            if(parsed&&weight>tare)
            {
                // An ArgumentException from the net-weight calculation marks the input invalid
                // instead of escaping the handler.
                try{quantity=PosTare.NetWeight(weight,tare);}catch(ArgumentException){parsed=false;}
            }
            net.Tag=quantity;
            net.Text="Net weight   "+quantity.GetValueOrDefault().ToString("0.0000",System.Globalization.CultureInfo.InvariantCulture)+" lb";
            total.Text="$"+Ui.Money(Pos01Calculator.Numeric(quantity.GetValueOrDefault()*value,2));
            if(manual&&accept is not null)
            {
                // In manual mode, accept is enabled only for a positive net weight and a positive
                // price. The return value reports parsing alone, so callers still compare the
                // weight with the tare.
                accept.IsEnabled=quantity>0&&value>0;accept.Opacity=accept.IsEnabled?1:.5;
            }
            return parsed;
        }
    }

    /// <summary>
    /// Prefetch may run only while the window is open and visible on the products view, with no
    /// catalog request in flight, prefetch not disabled, a product list present and the product
    /// window windowed.
    /// </summary>
    private bool CanPrefetchProducts=>!_closing&&_root.IsVisible&&_onProducts&&_original!=null&&!_alaCarte.Browsing&&
        _catalogRequest==null&&!_prefetchDisabled&&_productList!=null&&_originalProductWindow.IsWindowed;
    private void CancelProductPrefetch()
    {
        // Bumping the generation and clearing the queued flag go with cancelling any in-flight
        // request.
        _prefetchGeneration++;_prefetchQueued=false;
        _prefetchRequest?.Cancel();
    }
    private void ResetProductPrefetch()
    {
        // Unlike a plain cancel, a reset also lifts the disabled flag so prefetch can resume.
        CancelProductPrefetch();_prefetchDisabled=false;
    }
    private void QueueProductPrefetch(int direction)
    {
        if(direction==0) return;
        // Only the sign of the direction is stored, and it is stored before the gate. For example,
        // -5 records -1 even when prefetch cannot start yet.
        _prefetchDirection=Math.Sign(direction);
        if(!CanPrefetchProducts) return;
        _prefetchQueued=true;
        // A new runner starts only when none is running; otherwise the queued flag is left for the
        // current one.
        if(!_prefetchRunning) _=PrefetchProductRecords();
    }
}
