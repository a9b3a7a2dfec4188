/*
 * Lays content over another element's rectangle inside this clipping Canvas. Size changes of the
 * canvas, anchor or header, and loading, each queue a single dispatcher refresh. The refresh
 * translates the anchor's position into canvas coordinates, clamps it to the canvas, and sizes and
 * positions a Border holding the content. When expanded, the top edge rises to the header's top if
 * that is higher, and the border gains an edge, rounding, padding and panel background. The
 * content starts hidden until SetShown(true).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OblaRo.Wpf;

internal sealed class ProductViewport : Canvas, IDisposable
{
    private readonly FrameworkElement _anchor;
    private readonly FrameworkElement _header;
    private readonly Border _frame;
    /// <summary>
    /// _queued ensures that a burst of change events leads to only one pending refresh.
    /// </summary>
    private bool _expanded,_queued,_disposed;
    /// <summary>
    /// The last applied rectangle; changes within half a pixel on every side are ignored.
    /// </summary>
    private Rect? _applied;

    public ProductViewport(UIElement content,FrameworkElement anchor,FrameworkElement header)
    {
        _anchor=anchor;_header=header;
        ClipToBounds=true;
        _frame=new Border { Child=content,Visibility=Visibility.Hidden };
        Children.Add(_frame);
        SizeChanged+=Changed;
        Loaded+=OnLoaded;
        anchor.SizeChanged+=Changed;
        header.SizeChanged+=Changed;
    }

    public void SetShown(bool shown)
    {
        _frame.Visibility=shown?Visibility.Visible:Visibility.Hidden;
        QueueRefresh();
    }

    public void SetExpanded(bool expanded)
    {
        if(_expanded!=expanded)
        {
            _expanded=expanded;
            _frame.BorderThickness=new(expanded?1:0);
            _frame.CornerRadius=new(expanded?12:0);
            _frame.Padding=new(expanded?10:0);
            _frame.SetResourceReference(Border.BorderBrushProperty,"Edge");
            if(expanded) _frame.SetResourceReference(Border.BackgroundProperty,"Panel");
            else _frame.Background=null;
        }
        QueueRefresh();
    }

    private void Changed(object? sender,SizeChangedEventArgs e) => QueueRefresh();
    private void OnLoaded(object sender,RoutedEventArgs e) => QueueRefresh();

    public void QueueRefresh()
    {
        // The queued work runs at Loaded priority, below Render, so it runs after any pending
        // layout pass.
        if(_disposed||_queued) return;
        _queued=true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded,()=>
        {
            _queued=false;
            if(_disposed||!IsLoaded||!_anchor.IsLoaded||_anchor.ActualWidth<=0||_anchor.ActualHeight<=0) return;
            Point source,headerPoint;
            try
            {
                source=_anchor.TranslatePoint(new(),this);
                headerPoint=_header.TranslatePoint(new(),this);
            }
            catch(InvalidOperationException)
            {
                // TranslatePoint throws when the elements share no visual tree; the next size
                // change or load retries.
                return;
            }
            // Example on an 800×600 canvas: an anchor at (-20,50) sized 300×700 gives left 0, top
            // 50, right 280 and bottom 600, so the rectangle is 280×550.
            double left=Math.Clamp(source.X,0,ActualWidth);
            double top=Math.Clamp(_expanded?Math.Min(source.Y,headerPoint.Y):source.Y,0,ActualHeight);
            // Math.Clamp throws if min exceeds max, so the upper bound is never allowed below the
            // lower one.
            double right=Math.Clamp(source.X+_anchor.ActualWidth,left,Math.Max(left,ActualWidth));
            double bottom=Math.Clamp(source.Y+_anchor.ActualHeight,top,Math.Max(top,ActualHeight));
            Rect rect=new(left,top,right-left,bottom-top);
            if(rect.Width<=0||rect.Height<=0) return;
            if(_applied is { } previous&&Math.Abs(previous.X-rect.X)<=.5&&Math.Abs(previous.Y-rect.Y)<=.5
                &&Math.Abs(previous.Width-rect.Width)<=.5&&Math.Abs(previous.Height-rect.Height)<=.5) return;
            SetLeft(_frame,rect.X);SetTop(_frame,rect.Y);_frame.Width=rect.Width;_frame.Height=rect.Height;
            _applied=rect;
        });
    }

    public void Dispose()
    {
        if(_disposed) return;
        _disposed=true;
        SizeChanged-=Changed;
        Loaded-=OnLoaded;
        _anchor.SizeChanged-=Changed;
        _header.SizeChanged-=Changed;
    }
}
