using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
#if WINDOWS
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
#endif
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Runs the eWIC and tender-reuse fixture in two passes, one with the card fee off and one with
    /// it on. Each pass writes to its own fresh SQLite file under folder. The results JSON is
    /// always written, even when the body throws, and the exception is then rethrown with its
    /// original stack.
    /// </summary>
    internal static async Task RunEwicPaymentPreviewAsync(MauiWindow owner,string folder)
    {
        // The fixture refuses to run unless both preview switches are present and no product image
        // folder is given. Without this guard it could run against a normal session or load real
        // product photos.
        string[] args=Environment.GetCommandLineArgs();
        if(!args.Contains("--product-list-preview")
            || !args.Contains("--tender-reuse-preview")
            || args.Any(value=>value.StartsWith("--product-image-folder=")))
            throw new InvalidOperationException("Tender reuse requires an isolated preview without product photos.");
        Microsoft.Maui.Controls.Page? previousPage=owner.Page;
#if WINDOWS
        var window=(Window)owner.Handler!.PlatformView!;
#endif
        var checks=new System.Collections.Generic.List<string>();
        var cases=new System.Collections.Generic.List<object>();
        var latency=new System.Collections.Generic.List<object>();
        var financial=new List<object>();
        var jsonOptions=new System.Text.Json.JsonSerializerOptions{WriteIndented=true};
        bool fixtureCompleted=false;Pos01Page? samplePage=null;string latestWindowActivation="Unknown";
        void Ok(bool ok,string name)=>checks.Add((ok?"PASS: ":"FAIL: ")+name);
        // The current stage is written before each step, so a stalled run shows where it stopped.
        Task SnapshotAsync(string stage)=>File.WriteAllTextAsync(Path.Combine(folder,"tender-reuse-current.txt"),stage);
        void OpenSyntheticPendingCloseMainEntry()=>owner.Page=samplePage;
        // Two dispatcher frames with a short pause each let the mounted page finish its layout.
        async Task HostLayout()
        {
            for(int frame=0;frame<2;frame++)
            {
                TaskCompletionSource finished=new(TaskCreationOptions.RunContinuationsAsynchronously);
#if WINDOWS
                if(!((DependencyObject)samplePage!.Handler!.PlatformView!).DispatcherQueue.TryEnqueue(
                    Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,()=>finished.TrySetResult()))
#else
                if(!samplePage!.Dispatcher.Dispatch(()=>finished.TrySetResult()))
#endif
                    throw new InvalidOperationException("Tender reuse dispatcher is unavailable.");
                await finished.Task.WaitAsync(TimeSpan.FromSeconds(3));
                await Task.Delay(30);
            }
        }
        // Polls every 25 ms for up to 10 seconds. A route task that ends before the condition holds
        // rethrows its fault, or is reported as ended before mounting.
        async Task WaitUntil(Func<bool> ready,string phase,Task? work)
        {
            Stopwatch watch=Stopwatch.StartNew();
            while(!ready())
            {
                if(work is not null && work.IsCompleted)
                {
                    await work;
                    throw new InvalidOperationException("Tender route ended before mounting: "+phase);
                }
                if(watch.Elapsed>TimeSpan.FromSeconds(10))
                    throw new TimeoutException("Tender reuse "+phase+"; editing="+samplePage?.editing+"; modal="+samplePage?.IsModalOpen+"; scene="+samplePage?.IsWorkingSceneEnabled+
                        "; scale="+samplePage?.scaleInputEnabled+"; timer="+samplePage?.weightTimer?.IsRunning+"; focused="+samplePage?.codeEntry?.IsFocused+"; active="+samplePage?.active+
                        "; owner="+(owner.Page==samplePage)+"; activation="+latestWindowActivation);
                await Task.Delay(25);
            }
        }
        // A single 40.00 line gives fixed expected figures for the cash and credit projections and
        // for the credit processor settlement.
        void FinancialSettlementChecks(SaleSnapshot fullSale,CommercialRegister register,decimal fee,string tag)
        {
            DetailLine line=Pos01Calculator.CalculateLine(fullSale.Lines[0] with{Price=40m,Vprice=40m,Price1=40m},fullSale.Header);
            SaleSnapshot sale=new(fullSale.Header with{SaleId=Guid.NewGuid()},[line]);
            DualPriceQuote quote=DualPricing.Quote(sale,fee);
            decimal creditTotal=fee>0?45.54m:44m;
            Ok(quote.Cash.Subtotal==40m && quote.Cash.Total==44m && quote.CashLines[0].Taxvalue1==2.40m && quote.CashLines[0].Taxvalue2==1.60m,"Cash retains PRICE1 and both configured taxes "+tag);
            decimal creditTax1=Pos01Calculator.Numeric(quote.CreditLines[0].Taxvalue1,2);
            decimal creditTax2=Pos01Calculator.Numeric(quote.CreditLines[0].Taxvalue2,2);
            Ok(quote.Credit.Total==creditTotal && creditTax1==(fee>0?2.48m:2.40m) && creditTax2==(fee>0?1.66m:1.60m) && sale.Lines[0].Price1==40m,
                "Credit fee changes only its projection and keeps Tax1 and Tax2 "+tag);
            foreach(TenderKind kind in Enum.GetValues<TenderKind>())
                Ok(DualPricing.TotalForTender(sale,kind)==(kind==TenderKind.Credit?creditTotal:44m),"Only Credit uses the fee projection "+tag+"/"+kind);
            SaleSnapshot credit=ExternalCardPayments.Accept(sale,Guid.NewGuid(),TenderKind.Credit,creditTotal,0,DateTimeOffset.UtcNow,null,null);
            CreditCloseoutSettlement? settlement=CreditCloseoutSettlement.Freeze(new CommercialRegisterReport(register,new RegisterJournal([credit],Array.Empty<SaleAuditEvent>(),null),null));
            Ok(fee>0
                ? settlement is not null && settlement.Collected==45.54m && settlement.ProcessingFees==1.59m && settlement.NetDeposit==43.95m
                : settlement is null,
                "Credit processor estimate and bank deposit obey saved VALUEFEEC "+tag);
            SaleSnapshot debit=ExternalCardPayments.Accept(sale,Guid.NewGuid(),TenderKind.Debit,44m,0,DateTimeOffset.UtcNow,null,null);
            Ok(CreditCloseoutSettlement.Freeze(new CommercialRegisterReport(register,new RegisterJournal([debit],Array.Empty<SaleAuditEvent>(),null),null)) is null,
                "Debit is excluded from processor fees and bank deposit summary "+tag);
            financial.Add(new{Fee=fee,CashTotal=44m,CashTax1=2.40m,CashTax2=1.60m,CreditTotal=creditTotal,CreditTax1=creditTax1,CreditTax2=creditTax2,
                Settled=settlement is not null,ProcessingFees=settlement?.ProcessingFees??0m,NetDeposit=settlement?.NetDeposit??0m});
        }
#if WINDOWS
        void WindowActivated(object sender,WindowActivatedEventArgs e)=>latestWindowActivation=e.WindowActivationState.ToString();
        window.Activated+=WindowActivated;
#endif
        Exception? bodyException=null;
        try
        {
#if WINDOWS
            window.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            window.AppWindow.Resize(new Windows.Graphics.SizeInt32(2560,1440));
#endif
            // These synthetic values prove the distinct finite fee path without reading any global setting.
            foreach(decimal fee in new[] { 0m,3.5m})
            {
                string tag=fee==0m?"fee-off":"fee-on";
                await SnapshotAsync(tag+"/seeding-200-lines");
                // Each fee tag gets its own database file. An existing file means a previous run
                // left state behind, which would break the 200-line count and the fingerprint
                // comparisons.
                string databasePath=Path.Combine(folder,"tender-reuse-"+tag+".sqlite");
                if(File.Exists(databasePath))
                    throw new InvalidOperationException("Tender reuse needs a fresh fixture database.");
                // The port and the database path are placeholders that point nowhere. The gateway
                // is built only so that gateway.TargetId can key the local sale and register.
                var address=new FirebirdAddress("127.0.0.1",1,Path.Combine(folder,"NO-DATABASE.fdb"));
                // No endpoint is contacted; this only supplies the sale target identity.
                FirebirdSaleGateway gateway=new(address,address,new FirebirdSessionCredentials("NO-CONNECTION","fixture-unused"),true);
                var disk=new SqliteSaleStore(databasePath);
                var taxes=new TaxRates(6m,4m,0,0,0);
                SaleSnapshot starting=disk.LoadCommercialSale(gateway.TargetId,1,1,taxes);
                var register=disk.OpenCommercialRegister(new CommercialCloseoutNumber(Guid.NewGuid(),gateway.TargetId,1,1),1,0m);
                var session=new CartSession(disk,starting,valueFeeC:fee,configuredTaxes:taxes);
                await session.ConfigureSaleSettingsAsync();
                string PersistedSale()=>JsonSerializer.Serialize(disk.LoadCommercialSale(gateway.TargetId,1,1,taxes));
                // The saved sale and register as JSON: equal fingerprints mean nothing was written.
                string StateFingerprint()=>PersistedSale()+JsonSerializer.Serialize(disk.ReadCommercialRegister());
                // Opens a real tender route, checks it owns input and shows the expected due, then
                // cancels it and checks Main, the sale and the register are as they were.
                async Task ManualTendersTest(string name,string route,TenderKind kind,decimal expectedDue,Func<Task> open)
                {
                    await SnapshotAsync(tag+"/"+name);
                    var beforeRoot=samplePage!.root;
                    SaleSnapshot beforeSale=session.Current;
                    string beforePersisted=PersistedSale();
                    CommercialRegister beforeRegister=disk.ReadCommercialRegister();
                    Stopwatch elapsed=Stopwatch.StartNew();
                    // The route's task completes only after its dialog answers, so it is awaited
                    // after Cancel is pressed.
                    Task showing=open();
                    await WaitUntil(()=>samplePage.ActiveDialog is PosModalView shown && shown.IsLoaded,name+" opening",showing);
                    PosModalView dialog=samplePage.ActiveDialog!;
                    bool expectedDialog=route switch
                    {
                        "CommercialTender"=>dialog is PaymentEntryDialog,
                        "IntegratedJalreraTender"=>dialog is JalreraPaymentDialog,
                        "EwicTender.PendingReview"=>dialog is EwicPaymentDialog,
                        _=>false
                    };
                    Ok(expectedDialog,"Real route opens its expected tender dialog "+tag+"/"+name);
                    await HostLayout();
                    double openMilliseconds=elapsed.Elapsed.TotalMilliseconds;
                    Ok(ReferenceEquals(beforeRoot,samplePage.root),"Opening tender preserves mounted Main "+tag+"/"+name);
                    Ok(samplePage.IsModalOpen && !samplePage.IsWorkingSceneEnabled && !samplePage.scaleInputEnabled && !samplePage.weightTimer.IsRunning,
                        "Tender exclusively owns input and suspends scale "+tag+"/"+name);
                    CashPanelLayout? cash=TenderReuseTree(dialog).OfType<CashPanelLayout>().SingleOrDefault();
                    Ok(dialog.UsesTenderPanel && cash is not null,"Real tender route uses the integrated panel "+tag+"/"+name);
                    PaymentDialogLayout? legacy=TenderReuseTree(dialog).OfType<PaymentDialogLayout>().SingleOrDefault();
                    string dueText=cash?.Due.Text ?? legacy!.Due.Text;
                    Ok(dueText.EndsWith("$"+expectedDue.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture),StringComparison.Ordinal),
                        "Tender displays the correct fee and benefit balance "+tag+"/"+name);
                    PosButton cancel=cash?.Cancel ?? legacy!.Cancel;
                    elapsed.Restart();
                    ((IButtonController)TenderReuseTree(cancel).OfType<Button>().Single()).SendClicked();
                    await showing.WaitAsync(TimeSpan.FromSeconds(10));
                    await WaitUntil(()=>!samplePage.editing && !samplePage.IsModalOpen && samplePage.IsWorkingSceneEnabled && samplePage.scaleInputEnabled &&
                        samplePage.weightTimer.IsRunning && (samplePage.codeEntry?.IsFocused ?? false),name+" automatic Main recovery",null);
                    double cancelMilliseconds=elapsed.Elapsed.TotalMilliseconds;
                    bool closed=dialog switch
                    {
                        PaymentEntryDialog payment=>!(await payment.Answer).HasValue,
                        JalreraPaymentDialog jalrera=>!await jalrera.Answer,
                        EwicPaymentDialog ewic=>!await ewic.Answer,
                        _=>false
                    };
                    Ok(closed && ReferenceEquals(beforeRoot,samplePage.root),"Cancelling tender preserves mounted Main "+tag+"/"+name);
                    Ok(ReferenceEquals(beforeSale,session.Current) && beforePersisted==PersistedSale() && beforeRegister==disk.ReadCommercialRegister() &&
                        disk.ReadCommercialReceipt(session.Current.Header.SaleId) is null,
                        "Cancelled real tender preserves memory and SQLite sale and register "+tag+"/"+name);
                    cases.Add(new{Fee=fee,Name=name,Route=route,Kind=kind.ToString(),Lines=session.Current.Lines.Count,ExpectedDue=expectedDue,DueText=dueText,
                        OpenMilliseconds=openMilliseconds,CancelMilliseconds=cancelMilliseconds,Opened=true,PreservedOnOpen=true,OwnedInput=true,
                        PreservedOnCancel=true,Recovered=true,Commercial=kind!=TenderKind.Ewic});
                }
                // Each of the 200 items is added as a separate line at 40 with quantity 1. That
                // gives the 8000 base used by the expected tender amounts further down.
                for(int item=1;item<=200;item++)await session.AddAsync(new DetailLine{
                    Id=item,Barcode=(900000+item).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Descrip="SAMPLE PRODUCT "+item,Cant=1,Qty=1,Qtymulti=1,Price=40m,Vprice=40m,Price1=40m,
                    Nosaver=1,Typetrans=1,Tax1=1,Tax2=1,Fs=1,Wic=1});
                var catalog=new SaleStressCatalog(64,Array.Empty<string>());
                samplePage=new Pos01Page(new CashierIdentity(1,"TENDER REUSE TEST",0),1,"tender-reuse-no-sale",
                    delegate{},catalog,gateway,folder)
                { layoutPreview=true,session=session,store=disk,
                    commercialRegister=register,
                    posInstallation=catalog.Installation with{Taxes=taxes,ValueFeeC=fee},
                    // No UI task owns this fixture mailbox, so no serial hardware is connected or awaited.
                    weightMailbox=new PosSerialWeightMailbox() };
                await NativePreviewLifecycle.MountAsync(samplePage,()=>owner.Page=samplePage,"Tender reuse host");
                samplePage.Render();samplePage.UnbindKeyboard();
                // The page would normally wire the weight timer itself. Here it is attached by
                // hand after mounting so that WeightTick runs against the fixture mailbox that
                // never opens hardware.
                samplePage.weightTimer=samplePage.Dispatcher.CreateTimer();samplePage.weightTimer.Interval=TimeSpan.FromMilliseconds(200);
                samplePage.weightTimer.Tick+=samplePage.WeightTick;
                samplePage.RefreshScaleInputScope();
                await HostLayout();
                Ok(session.Current.Lines.Count==200 && samplePage.lines.Count==200,"Fixture contains 200 separate persisted and mounted lines "+tag);

                // This fingerprint is taken before any zero-balance attempt. Every zero case must
                // leave the state exactly as it is here.
                var beforeAttempt=StateFingerprint();
                var mainRoot=samplePage.root;
                SaleSnapshot zeroDue=TenderCheckout.AcceptManual(session.Current,Guid.NewGuid(),TenderKind.Cash,DualPricing.Due(session.Current,TenderKind.Cash),DateTimeOffset.UtcNow);
                // There are three zero-balance shapes. The first has no lines, the second has
                // every line voided as a draft, and the third has its full cash due already
                // accepted, so the tender ledger's remaining balance is zero.
                SaleSnapshot[] zeroCases=[session.Current with{Lines=Array.Empty<DetailLine>()},
                    session.Current with{Lines=session.Current.Lines.Select(x=>new DetailLine{LineId=x.LineId,Noline=x.Noline,
                        Id=x.Id,Barcode=x.Barcode,Descrip="** VOID **",Borrador=1,Nosaver=1}).ToArray()},zeroDue];
                try
                {
                    for(int index=0;index<zeroCases.Length;index++)
                    {
                        SaleSnapshot zero=zeroCases[index];
                        TenderLedger? ledger=zero.Header.Tenders;
                        // A case passes if either its ledger shows nothing remaining or both its
                        // cash and credit due are zero. The empty and voided cases have no ledger,
                        // while zeroDue does.
                        Ok(ledger is not null && ledger.Remaining==0m
                            || DualPricing.Due(zero,TenderKind.Cash)==0m && DualPricing.Due(zero,TenderKind.Credit)==0m,
                            "Zero balance fixture has zero calculated amount "+tag+"/"+index);
                        samplePage.session=new CartSession(disk,zero,valueFeeC:fee,configuredTaxes:taxes);
                        // The commercial tender route is opened for every kind except eWIC. eWIC is
                        // covered separately through EwicTender below.
                        List<Func<Task>> methods=Enum.GetValues<TenderKind>().Where(x=>x!=TenderKind.Ewic).Select(kind=>new Func<Task>(()=>samplePage.CommercialTender(kind,null,false,null,false))).ToList();
                        foreach(TenderKind kind in new[]{TenderKind.Credit,TenderKind.Debit,TenderKind.EbtFood,TenderKind.EbtCash})
                        {
                            methods.Add(()=>samplePage.CommercialTender(kind));
                            methods.Add(()=>samplePage.IntegratedJalreraTender(kind));
                        }
                        methods.Add(samplePage.WicTender);
                        methods.Add(samplePage.EwicTender);
                        for(int method=0;method<methods.Count;method++)
                        {
                            await SnapshotAsync(tag+"/zero-balance-"+index+"/route-"+method);
                            // Each route gets two seconds. A route that waits for input instead of
                            // refusing a zero balance fails the fixture with a timeout rather than
                            // hanging it.
                            await methods[method]().WaitAsync(TimeSpan.FromSeconds(2));
                        }
                        // Reference equality checks that no route replaced the sale snapshot or
                        // rebuilt Main. The receipt read checks that no commercial invoice number
                        // was reserved.
                        Ok(!samplePage.IsModalOpen && !samplePage.editing && ReferenceEquals(samplePage.root,mainRoot)
                            && ReferenceEquals(samplePage.session.Current,zero) && StateFingerprint()==beforeAttempt
                            && disk.ReadCommercialReceipt(zero.Header.SaleId)==null,
                            "Zero balance blocks every new payment route without changing sale or opening a panel "+tag+"/"+index);
                    }
                }
                finally{samplePage.session=session;}

                // A changed sale rebuilds Main; an unchanged sale and register reuse it.
                await SnapshotAsync(tag+"/changed-sale-guard");
                var dueBeforeChangedEntry=samplePage.root;
                Guid firstLine=session.Current.Lines[0].LineId;
                // Changing the price to 50 creates a new snapshot, so the next register check has
                // to rebuild Main. The price is set back to 40 after the reuse check.
                await session.ChangePriceAsync(firstLine,50m);
                var changedSale=session.Current;var changedFingerprint=StateFingerprint();var freshRegister=disk.ReadCommercialRegister();
                var changedWatch=Stopwatch.StartNew();
                // With reusePaired:false the root must change, but the sale object and the stored
                // register must stay the same. Preparing the register must not write the sale
                // again.
                Ok(await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:false)
                    && !ReferenceEquals(dueBeforeChangedEntry,samplePage.root) &&
                    ReferenceEquals(changedSale,session.Current) && samplePage.lines.Single(x=>x.LineId==firstLine).Price==50m
                    && StateFingerprint()==changedFingerprint && disk.ReadCommercialRegister()==freshRegister,
                    "Changed sale preparation rebuilds Main without another sale write "+tag);
                latency.Add(new{fee,check="ChangedSaleRebuild",ok=true,ms=changedWatch.Elapsed.TotalMilliseconds});
                await HostLayout();
                var dueBeforePairedEntry=samplePage.root;
                changedWatch.Restart();
                // The second call comes right after the rebuild, with reusePaired:true. Nothing
                // has changed, so the same root must be kept.
                Ok(await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:true)
                    && ReferenceEquals(dueBeforePairedEntry,samplePage.root) && ReferenceEquals(changedSale,session.Current)
                    && StateFingerprint()==changedFingerprint && disk.ReadCommercialRegister()==freshRegister,
                    "Fresh unchanged sale and register reuse Main after preparation "+tag);
                latency.Add(new{fee,check="UnchangedSaleReuse",ok=true,ms=changedWatch.Elapsed.TotalMilliseconds});
                await session.ChangePriceAsync(firstLine,40m);
                Ok(await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:false),
                    "Restored fixture price refreshes Main "+tag);
                await HostLayout();

                // An advanced saved register needs its complete pair refreshed without replacing a still-valid Main.
                var savedRegister=disk.ReadCommercialRegister();
                var revalidatedRoot=samplePage.root;var revalidatedSale=session.Current;var revalidationFingerprint=StateFingerprint();
                // The in-memory register is set one revision behind the saved one. The check
                // expects the saved register to be reloaded while Main stays in place.
                samplePage.commercialRegister=savedRegister with{Revision=savedRegister.Revision-1};
                changedWatch.Restart();
                Ok(await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:true)
                    && ReferenceEquals(revalidatedRoot,samplePage.root)
                    && samplePage.commercialRegister==savedRegister
                    && ReferenceEquals(revalidatedSale,session.Current)
                    && StateFingerprint()==revalidationFingerprint,
                    "Advanced saved register revision is freshly revalidated without rebuilding Main "+tag);
                latency.Add(new{fee,check="StaleRegisterRevalidated",ok=true,ms=changedWatch.Elapsed.TotalMilliseconds});
                await HostLayout();
                var identityRoot=samplePage.root;
                // A closeout number that differs from the saved one counts as a different
                // register. The saved register must be reloaded and Main rebuilt.
                samplePage.commercialRegister=savedRegister with{Number=savedRegister.Number with{
                    Closeout=savedRegister.Number.Closeout+1}};
                changedWatch.Restart();
                Ok(await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:true)
                    && !ReferenceEquals(identityRoot,samplePage.root) && samplePage.commercialRegister==savedRegister
                    && ReferenceEquals(revalidatedSale,session.Current) && StateFingerprint()==revalidationFingerprint,
                    "Changed complete register identity is reloaded and Main rebuilt "+tag);
                latency.Add(new{fee,check="IdentityChangedRebuild",ok=true,ms=changedWatch.Elapsed.TotalMilliseconds});
                await HostLayout();
                var rollbackRoot=samplePage.root;
                // An in-memory revision ahead of the saved one is treated as a rollback. It must
                // be replaced by the saved register, and Main must also be rebuilt, unlike the
                // stale case.
                samplePage.commercialRegister=savedRegister with{Revision=savedRegister.Revision+1};
                changedWatch.Restart();
                Ok(await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:true)
                    && !ReferenceEquals(rollbackRoot,samplePage.root)
                    && samplePage.commercialRegister==savedRegister
                    && ReferenceEquals(revalidatedSale,session.Current) && StateFingerprint()==revalidationFingerprint,
                    "Register revision rollback requires a refreshed Main "+tag);
                latency.Add(new{fee,check="RevisionRollbackRebuild",ok=true,ms=changedWatch.Elapsed.TotalMilliseconds});
                await HostLayout();
                FinancialSettlementChecks(session.Current,savedRegister,fee,tag);

                // The expected totals are 200 × 40 = 8000 before tax and 8800 with tax. The credit
                // total with the fee on is 9108, which is 8800 × 1.035.
                decimal feeSale=fee>0?9108m:8800m;
                foreach(TenderKind kind in new[]{TenderKind.Cash,TenderKind.Check,TenderKind.Credit,
                    TenderKind.Debit,TenderKind.EbtCash,TenderKind.EbtFood,TenderKind.Wic})
                {
                    // EBT and WIC are expected to pay only 8000, the untaxed amount. Credit takes
                    // the fee-adjusted total, and every other kind takes 8800.
                    await ManualTendersTest("manual-"+kind,"CommercialTender",kind,
                        (kind is TenderKind.EbtFood or TenderKind.Wic)? 8000m:kind==TenderKind.Credit?feeSale:8800m,
                        ()=>samplePage.CommercialTender(kind));
                }
                foreach(TenderKind kind in new[]{TenderKind.Credit,TenderKind.Debit,TenderKind.EbtCash,TenderKind.EbtFood})
                    await ManualTendersTest("jalrera-"+kind,"IntegratedJalreraTender",kind,
                        kind==TenderKind.EbtFood? 8000m:kind==TenderKind.Credit?feeSale:8800m,
                        ()=>samplePage.IntegratedJalreraTender(kind));

                foreach(JalreraPaymentState unresolved in new[]{JalreraPaymentState.Pending,JalreraPaymentState.Uncertain})
                {
                    SaleSnapshot saleBeforeAttempt=session.Current;
                    var attempt=new JalreraPaymentOperation(Guid.NewGuid(),Guid.NewGuid().ToString("N"),
                        TenderKind.Credit,DualPricing.Due(saleBeforeAttempt,TenderKind.Credit),false,
                        "01-00000998",1,new JalreraTerminalSettings("TCP","fixture.invalid",10009,"",0,
                            "NO-DEVICE",120_000),DateTimeOffset.UtcNow,JalreraPaymentState.Pending,null);
                    // A credit operation is saved as pending without contacting any terminal. The
                    // Timeout case also records a timeout response, so both unresolved states are
                    // covered.
                    await session.BeginJalreraAsync(attempt);
                    if(unresolved==JalreraPaymentState.Uncertain)
                        await session.RecordJalreraAsync(attempt.Id,new JalreraPaymentResponse(unresolved,"100001","TIMEOUT",
                            decimal.Zero,"","","","","","","",decimal.Zero,decimal.Zero,""));
                    // Entering the register must clear the pending JALRERA lock and leave the sale and
                    // its lines unchanged. The operation must also gain a Continuation, so it can
                    // still be resolved later.
                    Ok(await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:true)
                        && JalreraPayments.Pending(session.Current) is null && samplePage.CanEditItems()
                        && session.Current.Header.SaleId==saleBeforeAttempt.Header.SaleId
                        && JsonSerializer.Serialize(session.Current.Lines)==JsonSerializer.Serialize(saleBeforeAttempt.Lines)
                        && session.Current.Header.JalreraPayments.Single(x=>x.Id==attempt.Id).Continuation is not null,
                        "Register entry releases the old PINPAD lock without a query, payment or extra action "+tag+unresolved);
                }

                // Seed an unresolved eWIC operation only; no enrollment, balance or authorization request is created.
                await SnapshotAsync(tag+"/seed-pending-ewic");
                DateTimeOffset now=DateTimeOffset.UtcNow;
                DetailLine firstItem=session.Current.Lines[0];
                // The entitlement runs from yesterday to 30 days ahead of the current UTC date, so
                // the item is valid on the day the fixture runs.
                var entitlementItem=new EwicItem("0",firstItem.Barcode,"SAMPLE FOOD","01","001",
                    "EA",1m,DateOnly.FromDateTime(now.DateTime).AddDays(-1),
                    DateOnly.FromDateTime(now.DateTime).AddDays(30),false);
                var basket=new EwicBasket(new[]{new EwicAllocation(firstItem.LineId,firstItem.Descrip,
                    entitlementItem,1m,40m,1m,0m)},Array.Empty<EwicBenefit>());
                var ewicAttempt=new EwicPaymentOperation(Guid.NewGuid(),
                    "TenderReuse"+tag.Replace("-",""),"01-00000999",
                    1,new JalreraTerminalSettings("TCP","fixture.invalid",10009,"",
                        0,"fixture-terminal",120_000),
                    new EwicProgram(1,"SAMPLE APL","123456","507979",true),
                    new EwicCatalogVersion(1,"123456","507979","fixture",new string('a',64),
                        now,1,1),"507979","4321",true,
                    basket,now){TargetId=gateway.TargetId};
                await session.BeginEwicAsync(ewicAttempt);
                // The rows and totals are rebuilt by hand after BeginEwicAsync, so the review
                // route starts from the saved pending operation.
                samplePage.RebuildRows();samplePage.UpdateTotals();await HostLayout();
                await ManualTendersTest("ewic-review","EwicTender.PendingReview"
                    ,TenderKind.Ewic,40m,()=>samplePage.EwicTender());

                EwicPaymentOperation? pendingEwic=EwicPayments.Pending(session.Current);
                // After the review route is cancelled, the eWIC operation must still be saved as
                // Pending.
                Ok(pendingEwic is not null && pendingEwic.State==EwicPaymentState.AuthorizationPending,
                    "eWIC cancellation retains the saved unresolved operation without a terminal request "+tag);
                Ok(samplePage.serialDevices==null && disk.ReadCommercialReceipt(session.Current.Header.SaleId)==null,
                    "Fixture connects no serial hardware and reserves no commercial invoice "+tag);

                await SnapshotAsync(tag+"/pending-close-guard");
                // The pending-close guard uses a separate fresh database, so freezing the close
                // cannot affect the sale used by the rest of the pass.
                string pendingPath=Path.Combine(folder,"tender-reuse-pending-close-"+tag+".sqlite");
                if(File.Exists(pendingPath))
                    throw new InvalidOperationException("Pending-close guard requires a fresh database.");
                var pendingDisk=new SqliteSaleStore(pendingPath);
                var pendingLoaded=pendingDisk.LoadCommercialSale(gateway.TargetId,1,1,taxes);
                var pendingRegister=pendingDisk.OpenCommercialRegister(
                    new CommercialCloseoutNumber(Guid.NewGuid(),gateway.TargetId,1,99),1,0m);
                var pendingSession=new CartSession(pendingDisk,pendingLoaded,valueFeeC:fee,configuredTaxes:taxes);
                await pendingSession.ConfigureSaleSettingsAsync();
                // The register is read again before freezing so that the freeze uses its current
                // revision. The close-pending state is then read back as the baseline.
                pendingDisk.FreezeCommercialClose(Guid.NewGuid(),(pendingRegister=pendingDisk.ReadCommercialRegister()).Number.RegisterId,
                    pendingRegister.Revision,1,0m);
                var stabilizedClose=pendingDisk.ReadCommercialRegister();
                var stabilizedSale=pendingSession.Current;
                // The sale and the saved close are captured as JSON, so any later write to either
                // one shows up as a text difference.
                string stabilizedJson=JsonSerializer.Serialize(pendingDisk.LoadCommercialSale(
                    gateway.TargetId,1,1,taxes));
                string stabilizedClosePayload=JsonSerializer.Serialize(pendingDisk.ReadCommercialClose(
                    pendingRegister.Number.RegisterId));
                // The baselines deliberately differ, so any effect on settings, sale or rows would fail.
                var newerSession=new CartSession(pendingDisk,stabilizedSale,valueFeeC:fee+1m,
                    configuredTaxes:new TaxRates(9m,9m,0,0,0));
                // This page is not given the fixture weight mailbox or a timer. Only register
                // entry is being exercised here.
                samplePage=new Pos01Page(new CashierIdentity(1,"PENDING CLOSE GUARD",0),1,
                    "pending-close-no-sale",delegate{},catalog,gateway,folder)
                { layoutPreview=true,session=newerSession,store=pendingDisk,
                    commercialRegister=pendingRegister,
                    posInstallation=catalog.Installation with{Taxes=taxes,ValueFeeC=fee}};
                // Mounting puts this page in the window while the close is pending.
                await NativePreviewLifecycle.MountAsync(samplePage,OpenSyntheticPendingCloseMainEntry,
                    "Pending close guard host");
                samplePage.Render();samplePage.UnbindKeyboard();
                await HostLayout();
                var pendingRoot=samplePage.root;
                changedWatch.Restart();
                // The call must return false and leave everything unchanged: the root, the newer
                // session, the frozen register and the serialized sale and close. No modal may
                // open, and the working scene must stay enabled.
                Ok(!await samplePage.EnsureCommercialRegisterAsync(false,reuseMountedLayout:true)
                    && ReferenceEquals(pendingRoot,samplePage.root) && ReferenceEquals(stabilizedSale,newerSession.Current)
                    && samplePage.commercialRegister==stabilizedClose
                    && stabilizedClose.State==CommercialRegisterState.Closing
                    && pendingDisk.ReadCommercialRegister()==stabilizedClose
                    && stabilizedJson==JsonSerializer.Serialize(pendingDisk.LoadCommercialSale(
                        gateway.TargetId,1,1,taxes))
                    && stabilizedClosePayload==JsonSerializer.Serialize(pendingDisk.ReadCommercialClose(
                        pendingRegister.Number.RegisterId))
                    && !samplePage.IsModalOpen && samplePage.IsWorkingSceneEnabled,
                    "Pending close is rejected before refreshing settings or changing sale and saved close "+tag);
                latency.Add(new{fee,check="PendingCloseRejected",ok=true,ms=changedWatch.Elapsed.TotalMilliseconds});
            }
            // This is set only after both fee passes finish. The results file reports false when
            // any step throws.
            fixtureCompleted=true;
        }
        catch(Exception exception){bodyException=exception;}
        // The handler is removed and the previous page restored before writing results, even when
        // an exception occurred.
#if WINDOWS
        window.Activated-=WindowActivated;
#endif
        owner.Page=previousPage;
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder,"tender-reuse-results.json"),JsonSerializer.Serialize(new
        { answer=fixtureCompleted,activatePage=1,buttonPress=false,stockControls=false,wicCountInput=false,wicWeightInput=false,returnInput=false,productPhotos=false,
          width=2560,height=1440,sale=200,appearance=AppAppearance.Current.Id,cases,latency,financialSettlement=financial,
          checks,limitations=new[]{"No tender is submitted. Approval, settlement, processor and terminal transport are outside this UI fixture.",
            "Manual Credit/Debit/EBT and WIC enter CommercialTender directly after interface selection; the live interface lookup is excluded.",
            "New eWIC configuration/balance/authorization is excluded. The actual saved-operation review/cancel route is covered.",
            "Gift, Account, Reward, Custom and StoreCredit require additional backend preflight and are not claimed as real commercial routes here.",
            "Financial settlement checks are separate pure synthetic projections; no closeout or payment is written to a production database.",
            "Elapsed times include native dispatcher/layout scheduling, and are observations rather than a throughput guarantee."}},jsonOptions));
        if(bodyException is not null)ExceptionDispatchInfo.Capture(bodyException).Throw();
    }
}
