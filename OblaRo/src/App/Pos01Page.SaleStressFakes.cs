namespace OblaRo.App;

using Microsoft.Maui.Controls;
using OblaRo.Core;
using OblaRo.Connection;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial record SaleProductTile;
    /// <summary>
    /// LoadOrCreate ignores its arguments and returns the constructor's snapshot. Commit always
    /// throws, so any attempt to save a sale fails loudly.
    /// </summary>
    private sealed class ShortcutPreviewStore(SaleSnapshot snapshot):ISaleStore{public SaleSnapshot LoadOrCreate(int station,int cashier,TaxRates rates)=>snapshot;public void Commit(SaleSnapshot previous,SaleSnapshot next,Guid operationId)=>throw new InvalidOperationException("The layout fixture cannot save a sale.");}
    private sealed class SaleStressCatalog:IPosCatalog
    {
        private readonly Dictionary<string,PosProduct> products;
        internal IReadOnlyList<PosMenu> Menu{get;}
        internal PosInstallation Installation{get;}=new(new(false,false,false,false,false,false,1,2,"",3,5,8,4),new(0m,0,0,0,0),1,false,false,-1,-2,-3,[],false);
        internal SaleStressCatalog(int count,string[] paths)
        {
            // Menu ids run from 1 to count. With i=7 the name is "SAMPLE PRODUCT 07" and the code
            // is "SYNTH000007". Images cycle through the paths, so with 3 paths item 4 uses
            // paths[0]; with no paths the image is empty.
            Menu=[..Enumerable.Range(1,count).Select(i=>new PosMenu(i,$"SAMPLE PRODUCT {i:00}","SYNTH"+i.ToString("D6"),0,0,0,false,paths.Length==0?"":paths[(i-1)%paths.Length]))];
            // Products are keyed by menu code, so FindAsync resolves only the SYNTH codes, plus
            // "123" once AddCashReproductionProduct runs. Each product carries five identical
            // presentations at 1.25.
            products=Menu.ToDictionary(item=>item.Code,item=>new PosProduct(item.Id,item.Code,item.Name,1,1,1,.5m,[..Enumerable.Repeat(new ItemPresentation(1.25m,1.25m,1,""),5)],1,0,0,false,false,false,0,0,0,0,0,0,0,0,false,0,0,false,0,null,item.Image,0,0,0,0,0,0));
        }
        public Task<PosInstallation> LoadAsync(int station,CancellationToken cancellation=default)=>Task.FromResult(Installation);
        /// <summary>
        /// Copies the first product, so count must be at least 1 or First throws. The copy replaces
        /// any existing "123" entry and has five presentations at 40.
        /// </summary>
        internal void AddCashReproductionProduct()=>products["123"]=products.Values.First() with {Id=123,Barcode="123",Name="SAMPLE PRODUCT 123",Tax1=1,Tax2=1,Presentations=[..Enumerable.Repeat(new ItemPresentation(40,40,1,""),5)]};
        /// <summary>
        /// Cancellation is checked before the lookup. An unknown code yields null.
        /// </summary>
        public Task<PosProduct?> FindAsync(string code,PosInstallation installation,CancellationToken cancellation=default)
        {cancellation.ThrowIfCancellationRequested();return Task.FromResult(products.GetValueOrDefault(code));}
        /// <summary>
        /// Matches names by case-insensitive substring, so an empty query returns every product.
        /// The section argument is ignored.
        /// </summary>
        public Task<IReadOnlyList<PosProduct>> SearchAsync(string query,int? section,CancellationToken cancellation=default)
            =>Task.FromResult<IReadOnlyList<PosProduct>>([..products.Values.Where(value=>value.Name.Contains(query,StringComparison.OrdinalIgnoreCase))]);
        public Task<PosProductSearchPage> SearchPageAsync(string query,PosProductSearchMode mode,int page,int? section=null,CancellationToken cancellation=default)
            =>Task.FromResult(new PosProductSearchPage(Array.Empty<PosProductSearchRow>(),false));
        public Task<IReadOnlyList<PosMenu>> MenuItemsAsync(int menu,bool sectionTouch,CancellationToken cancellation=default)=>Task.FromResult<IReadOnlyList<PosMenu>>(Menu);
        public Task<PosSplitOffer?> OfferAsync(int productId,CancellationToken cancellation=default)=>Task.FromResult<PosSplitOffer?>(null);
        public Task<PriceCheckItem?> CheckPriceAsync(string code,BarcodeRules rules,CancellationToken cancellation=default)=>Task.FromResult<PriceCheckItem?>(null);
    }
    private sealed record SaleProductPage(int Page,SaleProductTile[] Items);
    private sealed record RestaurantCheckItems(long Version,object[] Lines,bool Unavailable=false,long RetainedAt=0);
    private sealed record ShortcutPreviewObservation(string Stage,double DurationMs,bool Ready,bool Painted,bool Measured,bool Fallback,IReadOnlyList<object> History,object Final,string BrowserGeometry);
    private sealed class PreviewJalreraControl:IJalreraPaymentControl
    {
        private int requests;
        private readonly JalreraCancellationState cancellation=new();
        public int Status{get;set;}=-1;
        public PreviewJalreraControl(){cancellation.Begin();}
        public int Requests=>Volatile.Read(ref requests);
        public JalreraProgress Progress
        {
            // The message checks a pending request first, then Status -1, and otherwise shows
            // processing. Taking the lock keeps Observe and Requested consistent with
            // RequestCancelBeforeCard.
            get{lock(cancellation){return new JalreraProgress(Requests>0?"Cancellation requested · Waiting for the terminal…":Status==-1?"Follow the instructions on PINPAD":"Processing · Please wait",cancellation.Observe(Status),cancellation.Requested,false);}}
        }
        public bool RequestCancelBeforeCard()
        {
            lock(cancellation)
            {
                if(!cancellation.TryRequest(Status))return false;
                // Returns true only for the first accepted request. The compare-exchange moves
                // requests from 0 to 1, so any later call returns false.
                return Interlocked.CompareExchange(ref requests,1,0)==0;
            }
        }
    }
    private sealed partial class PreviewHistoryClient:IJalreraHistoryClient,IDisposable
    {
        private ManualResetEventSlim release;
        private int uiThread;
        private int readStarted;
        private int disposeCount;
        public PreviewHistoryClient(ManualResetEventSlim release,int uiThread){this.release=release;this.uiThread=uiThread;}
        public bool ReadStarted=>Volatile.Read(ref readStarted)!=0;
        public int DisposeCount=>Volatile.Read(ref disposeCount);
        public bool ReadOffUi{get;private set;}
        public bool DisposeOffUi{get;private set;}
        public Task<JalreraHistoryPage> ReadHistoryPageAsync(JalreraHistoryCursor cursor,CancellationToken cancellation)
        {
            // The read runs synchronously on the caller's thread. This flag therefore shows
            // whether the caller dispatched it away from the UI thread id given at construction.
            ReadOffUi=Environment.CurrentManagedThreadId!=uiThread;
            Volatile.Write(ref readStarted,1);
            // Blocks for up to 8 seconds waiting for the shared event, then throws
            // TimeoutException; the cancellation token is not observed.
            if(!release.Wait(TimeSpan.FromSeconds(8)))throw new TimeoutException("History fixture release");
            return Task.FromResult(new JalreraHistoryPage(Array.Empty<JalreraHistoryItem>(),null,0));
        }
    }
}
