namespace OblaRo.App;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using OblaRo.Core;
public sealed partial class Pos01Page : ModalHostPage
{
#if WINDOWS
    struct SaleLayoutProbe{public Pos01Page page;public Microsoft.UI.Xaml.UIElement root;}
    struct LayoutScope{public Microsoft.UI.Xaml.UIElement? nativeRoot;}
#endif
    struct CheckList{public List<object> checks;public bool passed;}

    /// <summary>
    /// Spreads the rounding cents so the shown tax amounts add up to the sale total. Each amount is
    /// truncated to the cent, then the cent gap to total goes one cent at a time to the tax slots
    /// the screen shows. Example: exact 1.006 and 2.007 truncate to 1.00 and 2.00; with total 3.01
    /// the gap is one cent, and it goes to the second slot (0.007 truncated away, more than 0.006),
    /// giving 1.00 and 2.01.
    /// </summary>
    decimal[] BalancedTaxes(IReadOnlyList<DetailLine> rows,decimal total){
        decimal[] exact={rows.Sum(x=>x.Taxvalue1),rows.Sum(x=>x.Taxvalue2),rows.Sum(x=>x.Taxvalue3),rows.Sum(x=>x.Taxvalue4),rows.Sum(x=>x.Taxvalue5)};
        var grat=RestaurantGratuity.Quote(session.Current,Pos01Calculator.UnpaidTotals(rows));
        // Gratuity taxes are added before truncating, so the cents they bring are shared out
        // together with the line taxes.
        for(int i=0;i<5;i++)exact[i]+=grat.Taxes[i];var shown=exact.Select(x=>decimal.Truncate(x*100)/100).ToArray();
        // The gap is cut to whole cents by the int cast, so any part below a cent is dropped. Only
        // slots with a "TaxN" summary label take part. When the gap is positive, the slots that
        // lost the most to truncation come first; when it is negative, the sign flips the sort so
        // the slots that lost the least come first.
        int remainder=(int)((total-shown.Sum())*100);int[] order=Enumerable.Range(0,5).Where(i=>dualSummaryLabels.ContainsKey("Tax"+(i+1))).OrderByDescending(i=>Math.Sign(remainder)*(exact[i]-shown[i])).ToArray();
        // When the gap is larger than the number of slots, the loop wraps round and a slot can get
        // more than one cent. With no shown tax slots nothing is changed and the sum can stay off
        // the total.
        for(int i=0;i<Math.Abs(remainder)&&order.Length>0;i++)shown[order[i%order.Length]]+=Math.Sign(remainder)*.01m;return shown;}
    internal static IEnumerable<Label> DescendantLabels(IVisualTreeElement element)
    {
        foreach(var child in element.GetVisualChildren())
        {
            if(child is Label label)yield return label;
            foreach(var nested in DescendantLabels(child))yield return nested;
        }
    }

    /// <summary>
    /// Throws on the first layout rule that fails. Bounds are taken relative to the native root,
    /// and most checks allow one pixel of slack for rounding.
    /// </summary>
#if WINDOWS
    static void VerifySaleLayout(ref SaleLayoutProbe a)
    {
        // The root's children 1 and 2 are taken to be the cart workspace and the footer.
        var cart=NativeBounds((View)a.page.root.Children[1],ref a);
        var footer=NativeBounds((View)a.page.root.Children[2],ref a);
        var buttons=DescendantViews(a.page.normalRight).OfType<GlossyButton>().ToArray();
        // The main screen must show no cash-suggestion buttons (captions starting with "$") and no
        // Exact button.
        if(buttons.Any(button=>button.Caption=="Exact"||button.Caption.StartsWith("$",StringComparison.Ordinal)))throw new Exception("Main must not expose Cash suggestions or an Exact button");
        foreach(var button in buttons.Where(x=>x.Caption is"Cash"or"Enter"))
        {
            var label=DescendantViews(button).OfType<Label>().Single();
            var native=(Microsoft.UI.Xaml.Controls.TextBlock)label.Handler!.PlatformView!;
            // A copy of the caption with the same font, measured with no width limit, gives the
            // width the text needs on one line. Comparing it with the real width finds clipping or
            // ellipsis.
            var unconstrained=new Microsoft.UI.Xaml.Controls.TextBlock{Text=native.Text,FontFamily=native.FontFamily,FontSize=native.FontSize,FontWeight=native.FontWeight};
            unconstrained.Measure(new(double.PositiveInfinity,double.PositiveInfinity));
            bool overflow=native.ActualWidth+1<unconstrained.DesiredSize.Width;
            var labelRect=NativeBounds(label,ref a);var buttonRect=NativeBounds(button,ref a);
            // The caption is also checked for running past the right edge of its button, which the
            // width test alone would miss.
            bool escapes=labelRect.Right>buttonRect.Right+1;
            if(overflow||escapes||(button.Caption=="Enter"&&native.TextWrapping!=Microsoft.UI.Xaml.TextWrapping.NoWrap))throw new Exception($"Cash/keypad caption must fit completely on one line: {button.Caption}, available {native.ActualWidth}, needed {unconstrained.DesiredSize.Width}");
        }
        if(cart.Bottom>footer.Top+1||footer.Bottom>a.page.Height+1)throw new Exception("Workspace overlaps footer");
        foreach(var button in DescendantViews(a.page.normalRight).OfType<GlossyButton>().Where(x=>x.Caption is"00"or"0"or"Enter"or"Point Reward"or"On Account"or"ORDER"))
        {
            var rect=NativeBounds(button,ref a);
            // Keypad and payment buttons must end above the bottom of the cart workspace.
            if(rect.Bottom>cart.Bottom+1)throw new Exception("Payment/keypad outside workspace");
        }
        foreach(var pair in a.page.dualSummaryLabels.Values)
        {
            var cash=NativeBounds(pair.Cash,ref a);var credit=NativeBounds(pair.Credit,ref a);
            // Each cash/credit pair must sit on the same row and be the same width, within one
            // pixel.
            if(Math.Abs(cash.Y-credit.Y)>1||Math.Abs(cash.Width-credit.Width)>1||credit.Bottom>cart.Bottom+1)throw new Exception("Dual summary columns misaligned or outside workspace");
        }
        if(a.page.DualActive)
        {
            var sideHeadings=DescendantViews(a.page.root).OfType<Label>().Where(x=>x.Text is"TOTAL CASH"or"TOTAL CREDIT").ToArray();
            // Four headings are expected: one cash/credit pair in the table and one in the
            // summary.
            if(sideHeadings.Length!=4)throw new Exception("Both table and summary must have single-line Cash/Credit headings");
            foreach(var heading in sideHeadings)
            {
                var native=(Microsoft.UI.Xaml.Controls.TextBlock)heading.Handler!.PlatformView!;
                var unconstrained=new Microsoft.UI.Xaml.Controls.TextBlock{Text=native.Text,FontFamily=native.FontFamily,FontSize=native.FontSize,FontWeight=native.FontWeight};
                unconstrained.Measure(new(double.PositiveInfinity,double.PositiveInfinity));
                if(native.ActualWidth+1<unconstrained.DesiredSize.Width||native.TextWrapping!=Microsoft.UI.Xaml.TextWrapping.NoWrap)throw new Exception($"Total heading must fit completely on one line: {heading.Text}, available {native.ActualWidth}, needed {unconstrained.DesiredSize.Width}");
            }
            // Only row-0 header labels placed straight in a Grid are taken. Columns 7 and 8 must
            // exist, or First throws.
            var ebt=DescendantViews(a.page.cartTable).OfType<Label>().Where(x=>x.Parent is Grid&&Grid.GetRow(x)==0).ToArray();
            var flag=ebt.First(x=>Grid.GetColumn(x)==7);
            var gap=ebt.First(x=>Grid.GetColumn(x)==8);
            // LabelBounds is used here and not NativeBounds: these labels' own MAUI offsets are
            // added to their parent's native position.
            var cashRect=LabelBounds(flag,ref a);
            var creditRect=LabelBounds(gap,ref a);
            var cashTotal=LabelBounds(a.page.dualSummaryLabels["Balance"].Cash,ref a);
            var creditTotal=LabelBounds(a.page.dualSummaryLabels["Balance"].Credit,ref a);
            // The right edges of the detail and summary columns must match within 1.5 pixels.
            if(Math.Abs(cashRect.Right-cashTotal.Right)>1.5||Math.Abs(creditRect.Right-creditTotal.Right)>1.5)throw new Exception($"Detail/summary column edges: cash {cashRect.Right}/{cashTotal.Right}, credit {creditRect.Right}/{creditTotal.Right}");
            // A height over 1.7 times the font size is read as the text having wrapped to a second
            // line.
            if(cashTotal.Height>a.page.dualSummaryLabels["Balance"].Cash.FontSize*1.7||creditTotal.Height>a.page.dualSummaryLabels["Balance"].Credit.FontSize*1.7)throw new Exception("Balance amounts must fit on one line at 1024 pixels");
            if(!ebt.Any(x=>Grid.GetColumn(x)==5&&x.Text=="T"))throw new Exception("Tax flag must sit beside F and W");
            var subtotalRect=NativeBounds(a.page.ebtLabel,ref a);
            var balanceRect=NativeBounds(a.page.dualSummaryLabels["Subtotal"].Cash,ref a);
            // The benefit label must end above the top of the cash Subtotal.
            if(subtotalRect.Bottom>balanceRect.Top)throw new Exception("Benefit summary must be above sale totals");
        }
        else
        {
            // Single-column mode: the price, total and quantity headings, plus header columns 6
            // and 7, are checked. Only QTY may use an alignment other than End.
            foreach(var column in DescendantViews(a.page.root).OfType<Label>().Where(x=>x.Text is"PRICE"or"TOTAL"or"QTY").Concat(DescendantViews(a.page.cartTable).OfType<Label>().Where(x=>x.Parent is Grid&&Grid.GetRow(x)==0&&Grid.GetColumn(x)is>=6 and<=7)))
            {
                if(column.Text!="QTY"&&column.HorizontalTextAlignment!=TextAlignment.End)throw new Exception("Standard price/total values and headings must align to the right");
                var native=(Microsoft.UI.Xaml.Controls.TextBlock)column.Handler!.PlatformView!;var unconstrained=new Microsoft.UI.Xaml.Controls.TextBlock{Text=native.Text,FontFamily=native.FontFamily,FontSize=native.FontSize,FontWeight=native.FontWeight};unconstrained.Measure(new(double.PositiveInfinity,double.PositiveInfinity));
                if(native.ActualWidth+1<unconstrained.DesiredSize.Width)throw new Exception($"Standard quantity/price/total must remain readable: {column.Text}, available {native.ActualWidth}, needed {unconstrained.DesiredSize.Width}");
            }
        }
        // The station status panel must not be on the sale screen, neither as a field nor anywhere
        // in the tree.
        if(a.page.stationStatusPanel is not null||DescendantViews(a.page.root).OfType<PosStationStatusPanel>().Any())throw new Exception("Device status belongs in Options, not the main sale screen");
    }
    static Rect NativeBounds(View view,ref SaleLayoutProbe a)
    {
        var native=(Microsoft.UI.Xaml.FrameworkElement)view.Handler!.PlatformView!;
        // The element's origin is mapped into root coordinates. Size is ActualWidth/ActualHeight,
        // which reads zero before layout.
        var location=native.TransformToVisual(a.root).TransformPoint(new());
        return new(location.X,location.Y,native.ActualWidth,native.ActualHeight);
    }
#endif

    internal static IEnumerable<View> DescendantViews(IVisualTreeElement parent)
    {
        foreach(var child in parent.GetVisualChildren())
        {if(child is View view)yield return view;foreach(var nested in DescendantViews(child))yield return nested;}
    }
#if WINDOWS
    static Rect LabelBounds(Label label,ref SaleLayoutProbe a)
    {
        // Adds the label's MAUI position to its parent's native origin, so the parent must have a
        // native view.
        var parent=NativeBounds((View)label.Parent!,ref a);return new(parent.X+label.X,parent.Y+label.Y,label.Width,label.Height);
    }
#endif
    bool HasPendingEwic() => OblaRo.Core.EwicPayments.Pending(session.Current) is not null;
    async Task CancelPendingEwicReviewAsync()
    {
        var pending=OblaRo.Core.EwicPayments.Pending(session.Current);
        // Only a review still open is cancelled. A pending payment in any other state is left as
        // it is.
        if(pending?.State==EwicPaymentState.Authorized)await session.CancelEwicReviewAsync(pending.Id);
    }

#if WINDOWS
    static object? DescribeLayout(VisualElement? view,ref LayoutScope a)
    {
        if(view is null)return null;
        object? native=null;
        if(view.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement element)
        {
            double? x=null,y=null;
            if(a.nativeRoot!=null)
                try{var point=element.TransformToVisual(a.nativeRoot).TransformPoint(new());x=point.X;y=point.Y;}
                catch(System.ArgumentException)
                {
                }
            native=new{X=x,Y=y,ActualWidth=element.ActualWidth,ActualHeight=element.ActualHeight,DesiredWidth=element.DesiredSize.Width,DesiredHeight=element.DesiredSize.Height};
        }
        return new{X=view.X,Y=view.Y,Width=view.Width,Height=view.Height,
            WidthRequest=view.WidthRequest,HeightRequest=view.HeightRequest,
            IsVisible=view.IsVisible,
            Native=native};
    }
#endif

    internal static IEnumerable<IVisualTreeElement> VisualTree(IVisualTreeElement view)
    {
        yield return view;
        foreach(var child in view.GetVisualChildren())
            foreach(var visual in VisualTree(child))yield return visual;
    }
    internal static Label? FindAuthorizationDateLabel(IVisualTreeElement element)
    {
        if(element is Label label&&SemanticProperties.GetDescription(label)=="Item manager authorization date")return label;
        return element.GetVisualChildren().Select(FindAuthorizationDateLabel).FirstOrDefault(x=>x!=null);
    }
    internal static IEnumerable<View> ChildViews(IVisualTreeElement parent)
    {
        foreach(var child in parent.GetVisualChildren())
        {
            if(child is View view)yield return view;
            foreach(var nested in ChildViews(child))yield return nested;
        }
    }
    /// <summary>
    /// Gives up on the read after 15 seconds. The token source is disposed when the method returns.
    /// </summary>
    async Task<LegacyNamedOrder?> ReadNamedOrderWithTimeoutAsync(string name){using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));return await commercialGateway.ReadNamedOrderAsync(name,timeout.Token);}

    internal static string FormatLength(double value)
    {
        // NaN and infinity, which MAUI uses for unset sizes, print as "unset".
        if(!double.IsFinite(value))return "unset";
        // Invariant culture keeps the decimal point steady for every locale, and trims to three
        // decimals.
        return value.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string FormatSize(VisualElement? view)
    {
        if(view is null)return "missing";
        return FormatLength(view.Width)+"x"+FormatLength(view.Height);
    }
    bool IsCurrentMenuChild(OblaRo.Core.PosMenu x) => x.Parent==menuParent;

    static void Check(bool value,string name,ref CheckList a)
    {
        a.checks.Add(new{Name=name,Passed=value});
        // One failed check leaves the whole list failed, while the checks that follow are still
        // recorded.
        a.passed&=value;
    }
    internal static double? FiniteOrNull(double value) => double.IsFinite(value)?value:null;
#if WINDOWS
    object? DescribeView(VisualElement? view)
    {
        if(view is null)return null;var element=view.Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement;object? native=null;
        if(element is not null)
        {
            try
            {
                var host=Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
                // With no native host page, the point (0,0) is used.
                var point=host is null?new():element.TransformToVisual(host).TransformPoint(new());
                var slot=Microsoft.UI.Xaml.Controls.Primitives.LayoutInformation.GetLayoutSlot(element);
                native=new{Type=element.GetType().Name,X=FiniteOrNull(point.X),Y=FiniteOrNull(point.Y),ActualWidth=FiniteOrNull(element.ActualWidth),ActualHeight=FiniteOrNull(element.ActualHeight),DesiredWidth=FiniteOrNull(element.DesiredSize.Width),DesiredHeight=FiniteOrNull(element.DesiredSize.Height),Slot=new{X=FiniteOrNull(slot.X),Y=FiniteOrNull(slot.Y),Width=FiniteOrNull(slot.Width),Height=FiniteOrNull(slot.Height)}};
            }
            catch(Exception ex){native=new{Type=ex.GetType().Name};}
        }
        var grid=view as Grid;var columns=grid?.ColumnDefinitions.Select(x=>x.Width.ToString()).ToArray();var spacing=(view as Grid)?.ColumnSpacing;
        // Non-finite values turn into null so the description can be serialized.
        return new{Type=view.GetType().Name,X=FiniteOrNull(view.X),Y=FiniteOrNull(view.Y),Width=FiniteOrNull(view.Width),Height=FiniteOrNull(view.Height),WidthRequest=FiniteOrNull(view.WidthRequest),IsVisible=view.IsVisible,Columns=columns,ColumnSpacing=spacing is double s?FiniteOrNull(s):null,Native=native};
    }
#endif
}
