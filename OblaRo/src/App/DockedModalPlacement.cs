using OblaRo.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Linq;
using System.Threading.Tasks;
#if WINDOWS
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using UIElement = Microsoft.UI.Xaml.UIElement;
#endif
namespace OblaRo.App;
  /// <summary>
  /// The dialog stays hidden until bounds are known, and a five second watchdog reports failure if
  /// it never attaches.
  /// </summary>
  internal sealed class DockedModalPlacement:IDisposable{readonly AbsoluteLayout slot;readonly VisualElement root;readonly PosModalView dialog;readonly Func<VisualElement?> resolveAnchor;readonly Func<VisualElement?>? resolveTopAnchor;readonly Action attach;readonly Action<Exception> fail;VisualElement? anchor,topAnchor;Rect? applied;bool queued,disposed,attached;readonly System.Threading.CancellationTokenSource initialization=new();public DockedModalPlacement(AbsoluteLayout slot,VisualElement root,PosModalView dialog,Func<VisualElement?> resolveAnchor,Action attach,Action<Exception> fail,Func<VisualElement?>? resolveTopAnchor=null){this.slot=slot;this.root=root;this.dialog=dialog;this.resolveAnchor=resolveAnchor;this.attach=attach;this.fail=fail;this.resolveTopAnchor=resolveTopAnchor;dialog.IsVisible=false;if(!slot.Contains(dialog))slot.Add(dialog);_=CheckInitialization(initialization.Token);}
   /// <summary>
   /// Subscriptions move only when an anchor instance changes, and the queued flag merges a burst
   /// of size and load events into one layout pass.
   /// </summary>
   public void Refresh(){if(disposed)return;VisualElement? a=resolveAnchor(),t=resolveTopAnchor?.Invoke();if(!ReferenceEquals(a,anchor)||!ReferenceEquals(t,topAnchor)){Unsubscribe();anchor=a;topAnchor=t;if(anchor is not null){anchor.SizeChanged+=AnchorChanged;anchor.Loaded+=AnchorChanged;}if(topAnchor is not null){topAnchor.SizeChanged+=AnchorChanged;topAnchor.Loaded+=AnchorChanged;}}if(queued)return;queued=true;root.Dispatcher.Dispatch(()=>{queued=false;try{if(disposed||anchor is null||anchor.Width<=0||anchor.Height<=0)return;Rect? d=Bounds();if(d is not {Width:>0,Height:>0} bounds)return;if(applied is not Rect old||Math.Abs(old.X-bounds.X)>.5||Math.Abs(old.Y-bounds.Y)>.5||Math.Abs(old.Width-bounds.Width)>.5||Math.Abs(old.Height-bounds.Height)>.5){AbsoluteLayout.SetLayoutBounds(dialog,bounds);applied=bounds;}dialog.IsVisible=true;if(!attached){attached=true;initialization.Cancel();attach();}}catch(Exception error){if(!disposed)fail(error);}});}
   /// <summary>
   /// Any failure to measure returns no bounds, so the pass is skipped and the next anchor event
   /// retries.
   /// </summary>
   Rect? Bounds(){
#if WINDOWS
if(anchor?.Handler?.PlatformView is not FrameworkElement native||root.Handler?.PlatformView is not UIElement origin||native.ActualWidth<=0||native.ActualHeight<=0)return default;try{var transform=native.TransformToVisual(origin);var point=transform.TransformPoint(new());double top=point.Y;if(resolveTopAnchor is not null){
                   // Only the top edge is taken from the top anchor; the two
                   // anchors need not share an X origin.
                   if(topAnchor?.Handler?.PlatformView is not FrameworkElement topNative||topNative.ActualHeight<=0)return default;double originalTop=top;var topTransform=topNative.TransformToVisual(origin);var topPoint=topTransform.TransformPoint(new());top=Math.Min(originalTop,topPoint.Y);
              }return dialog.ResolveDockedBounds(new Rect(point.X,top,native.ActualWidth,point.Y+native.ActualHeight-top));}catch(ArgumentException){return default;}
#else
   // Without native views the offsets are summed up the MAUI parent chain to root; an anchor
   // outside root gives no bounds.
   Point? Offset(VisualElement view){double x=0,y=0;for(Element? node=view;node is not null;node=node.Parent){if(node==root)return new(x,y);if(node is VisualElement visual){x+=visual.X+visual.TranslationX;y+=visual.Y+visual.TranslationY;}}return null;}
   if(anchor is null||anchor.Width<=0||anchor.Height<=0||Offset(anchor) is not Point point)return default;double top=point.Y;if(resolveTopAnchor is not null){
                   if(topAnchor is null||topAnchor.Height<=0||Offset(topAnchor) is not Point topPoint)return default;top=Math.Min(top,topPoint.Y);
              }return dialog.ResolveDockedBounds(new Rect(point.X,top,anchor.Width,point.Y+anchor.Height-top));
#endif
   }
   /// <summary>
   /// The failure is raised on the UI thread and only if placement never succeeded before disposal.
   /// </summary>
   void AnchorChanged(object? sender,EventArgs args)=>Refresh();async Task CheckInitialization(System.Threading.CancellationToken cancellation){try{await Task.Delay(TimeSpan.FromSeconds(5),cancellation).ConfigureAwait(false);root.Dispatcher.Dispatch(()=>{if(!disposed&&!attached)fail(new InvalidOperationException(dialog is CashierModifierDialog?"Item options could not be displayed. Please select the item again.":"Cash panel could not be displayed. Please try Cash again."));});}catch(OperationCanceledException){}}
   /// <summary>
   /// Dispose also cancels the watchdog so it cannot report failure after the dialog is gone.
   /// </summary>
   void Unsubscribe(){if(anchor is not null){anchor.SizeChanged-=AnchorChanged;anchor.Loaded-=AnchorChanged;}if(topAnchor is not null){topAnchor.SizeChanged-=AnchorChanged;topAnchor.Loaded-=AnchorChanged;}anchor=topAnchor=null;}public void Dispose(){if(disposed)return;disposed=true;initialization.Cancel();initialization.Dispose();Unsubscribe();}
}
