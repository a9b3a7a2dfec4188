/*
 * Makes a cart row that the user can swipe sideways. The front content slides over two hidden
 * action panels: dragging right shows the Void button, and dragging left shows the price and
 * quantity buttons. Mouse and touch events go through Begin, Move and Finish, which share the drag
 * flags and the translation offset. A drag is classified as horizontal or vertical once it passes
 * 10 units: horizontal drags move the front, and vertical touch drags scroll the ancestor
 * ScrollViewer. On release the row snaps to a side through Settle, and a press without movement is
 * reported as a tap. The host supplies the callbacks, and nothing responds unless CanInteract
 * returns true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OblaRo.App;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace OblaRo.Wpf;

public sealed class CartSwipeRow:ContentControl
{
 /// <summary>
 /// Raised when the row loads, and again when its DataContext changes while it is loaded.
 /// </summary>
 public static readonly RoutedEvent ReadyEvent=EventManager.RegisterRoutedEvent("Ready",RoutingStrategy.Bubble,typeof(RoutedEventHandler),typeof(CartSwipeRow));
 /// <summary>
 /// Changing Tree reapplies the button sizing, because modifier rows use compact buttons.
 /// </summary>
 public static readonly DependencyProperty TreeProperty=DependencyProperty.Register(nameof(Tree),typeof(object),typeof(CartSwipeRow),new PropertyMetadata(null,TreeChanged));
 public static readonly DependencyProperty AuthorizationProperty=DependencyProperty.Register(nameof(Authorization),typeof(string),typeof(CartSwipeRow),new PropertyMetadata(""));
 public static readonly DependencyProperty AuthorizationHeightProperty=DependencyProperty.Register(nameof(AuthorizationHeight),typeof(double),typeof(CartSwipeRow),new PropertyMetadata(20.0));
 public object? Tree{get=>GetValue(TreeProperty);set=>SetValue(TreeProperty,value);}
 public string Authorization{get=>(string)GetValue(AuthorizationProperty);set=>SetValue(AuthorizationProperty,value);}
 public double AuthorizationHeight{get=>(double)GetValue(AuthorizationHeightProperty);set=>SetValue(AuthorizationHeightProperty,value);}
 /// <summary>
 /// When false, Settle always snaps straight to its target instead of animating.
 /// </summary>
 internal bool MotionEnabled=true;
 /// <summary>
 /// True while a touch drag has been classified as vertical, so the row is scrolling its
 /// ScrollViewer rather than swiping.
 /// </summary>
 internal bool TouchScrolling=>_dragging&&_touch!=null&&_vertical;
 /// <summary>
 /// When this is null, Allowed is false and no gesture or action button does anything.
 /// </summary>
 internal Func<bool>?CanInteract;
 internal Action<CartSwipeRow,CartRowTap>?Tapped;
 internal Action<CartSwipeRow,CartSwipeSide>?Revealed;
 internal Action<CartSwipeRow,string>?ActionRequested;
 /// <summary>
 /// Invoked when a press turns into a drag, when a gesture is cancelled and when the DataContext
 /// changes, so the host can drop a pending tap.
 /// </summary>
 internal Action?CancelTap;
 internal Action<CartSwipeRow>?Retired;
 internal CartSwipeSide Side{get;private set;}=CartSwipeSide.Closed;
 internal DataGridRow?OwnerRow{get;private set;}
 internal PreviewLine?Line=>DataContext as PreviewLine;
 /// <summary>
 /// This transform is shared with the front border. Its X is the swipe offset: positive values
 /// reveal Void and negative values reveal Edit.
 /// </summary>
 private readonly TranslateTransform _translation=new();
 private Border?_front;
 private Grid?_void;
 private Grid?_edit;
 private Button? _voidButton,_priceButton,_quantityButton;
 private Window?_window;
 /// <summary>
 /// _dragging spans press to release, and _horizontal/_vertical record the classification. _action
 /// marks a press that started on a button. _suppress blocks taps and button actions after
 /// movement. _releasing stops the lost-capture handlers from cancelling during ReleasePointers.
 /// </summary>
 private bool _dragging,_horizontal,_vertical,_action,_suppress,_releasing;
 private Point _start;
 /// <summary>
 /// The offset at press time, so a drag that starts from an open position continues from there.
 /// </summary>
 private double _origin;
 /// <summary>
 /// Id of the touch device driving the gesture, or null when the mouse drives it.
 /// </summary>
 private int? _touch;
 private int _clickCount;
 private TouchDevice?_capturedTouch;
 private ScrollViewer?_scroll;
 private double _scrollOrigin;
 public CartSwipeRow()
 {
  Focusable=false;
  ClipToBounds=true;
  HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;
  VerticalContentAlignment=System.Windows.VerticalAlignment.Stretch;
  Template=RowTemplate();
  Loaded+=OnLoaded;
  Unloaded+=OnUnloaded;
  // A recycled row now shows different data, so it snaps closed without animation.
  DataContextChanged+=(_,_)=>{Close(false);CancelTap?.Invoke();if(IsLoaded)RaiseEvent(new RoutedEventArgs(ReadyEvent,this));};
  IsEnabledChanged+=(_,_)=>{if(!IsEnabled)Close(false);};
  IsVisibleChanged+=(_,_)=>{if(!IsVisible)Close(false);};
  SizeChanged+=(_,_)=>Close(false);
  PreviewMouseLeftButtonDown+=RowMouseDown;
  PreviewTouchDown+=RowTouchDown;
  // A mouse capture loss not caused by ReleasePointers aborts a horizontal mouse swipe.
  LostMouseCapture+=(_,_)=>{if(!_releasing&&_horizontal&&_touch==null)CancelGesture();};
  LostTouchCapture+=(_,e)=>{if(!_releasing&&_horizontal&&_touch==e.TouchDevice.Id)CancelGesture();};
 }
 /// <summary>
 /// The Grid stacks the Void panel (left), the Edit panel (right) and the front border, which is
 /// added last so it draws on top. With 3-unit margins the panels span 84+6=90 and 158+6=164, which
 /// matches the offsets in Offset.
 /// </summary>
 private static ControlTemplate RowTemplate()
 {
  var template=new FrameworkElementFactory(typeof(Grid));
  template.SetValue(Panel.BackgroundProperty,Brushes.Transparent);
  var voidActions=new FrameworkElementFactory(typeof(Grid),"VoidActions");
  voidActions.SetValue(WidthProperty,84.0);
  voidActions.SetValue(HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Left);
  voidActions.SetValue(MarginProperty,new Thickness(3));
  voidActions.SetValue(VisibilityProperty,Visibility.Hidden);
  template.AppendChild(voidActions);
  var editActions=new FrameworkElementFactory(typeof(Grid),"EditActions");
  editActions.SetValue(WidthProperty,158.0);
  editActions.SetValue(HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Right);
  editActions.SetValue(MarginProperty,new Thickness(3));
  editActions.SetValue(VisibilityProperty,Visibility.Hidden);
  template.AppendChild(editActions);
  var front=new FrameworkElementFactory(typeof(Border),"RowFront");
  front.SetBinding(Border.BackgroundProperty,new System.Windows.Data.Binding("Background"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
  var frontHost=new FrameworkElementFactory(typeof(DockPanel));
  var note=new FrameworkElementFactory(typeof(TextBlock),"AuthorizationNote");
  note.SetValue(DockPanel.DockProperty,Dock.Bottom);
  note.SetValue(TextBlock.FontSizeProperty,11.0);
  note.SetValue(MarginProperty,new Thickness(7,0,7,0));
  note.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);
  note.SetValue(TextBlock.TextWrappingProperty,TextWrapping.NoWrap);
  note.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("Authorization"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
  note.SetBinding(HeightProperty,new System.Windows.Data.Binding("AuthorizationHeight"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
  note.SetBinding(TextBlock.ForegroundProperty,new System.Windows.Data.Binding("Foreground"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
  frontHost.AppendChild(note);
  var presenter=new FrameworkElementFactory(typeof(ContentPresenter));
  presenter.SetBinding(ContentPresenter.ContentProperty,new System.Windows.Data.Binding("Content"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
  presenter.SetValue(HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Stretch);
  presenter.SetValue(VerticalAlignmentProperty,System.Windows.VerticalAlignment.Stretch);
  frontHost.AppendChild(presenter);
  front.AppendChild(frontHost);
  template.AppendChild(front);
  var control=new ControlTemplate(typeof(CartSwipeRow)){VisualTree=template};
  // Collapses the note while Authorization is empty, so it takes no height.
  var authorization=new Trigger{Property=AuthorizationProperty,Value=""};
  authorization.Setters.Add(new Setter(VisibilityProperty,Visibility.Collapsed,"AuthorizationNote"));
  control.Triggers.Add(authorization);
  return control;
 }
 public override void OnApplyTemplate()
 {
  base.OnApplyTemplate();
  _front=GetTemplateChild("RowFront") as Border;
  if(_front!=null)_front.RenderTransform=_translation;
  _void=GetTemplateChild("VoidActions") as Grid;
  _edit=GetTemplateChild("EditActions") as Grid;
  if(_void!=null)
  {
   // The panels are cleared first so a reapplied template does not add duplicate buttons.
   _void.Children.Clear();
   _voidButton=Ui.Button("Void",()=>RequestAction("void"),"red",size:16);
   _void.Children.Add(_voidButton);
  }
  if(_edit!=null)
  {
   _edit.Children.Clear();
   _edit.ColumnDefinitions.Clear();
   _edit.ColumnDefinitions.Add(new ColumnDefinition());
   _edit.ColumnDefinitions.Add(new ColumnDefinition());
   var price=_priceButton=Ui.Button("$",()=>RequestAction("price"),"gold",size:16);
   var quantity=_quantityButton=Ui.Button("Qty",()=>RequestAction("quantity"),"purple",size:16);
   price.Margin=new Thickness(0,0,2,0);
   quantity.Margin=new Thickness(2,0,0,0);
   Grid.SetColumn(quantity,1);
   _edit.Children.Add(price);
   _edit.Children.Add(quantity);
   AutomationProperties.SetName(price,"Change item price");
   AutomationProperties.SetName(quantity,"Change item quantity");
  }
  ApplyActionMetrics();
  // Starts closed without animation, with both panels hidden.
  Settle(0,false);
 }
 private static void TreeChanged(DependencyObject owner,DependencyPropertyChangedEventArgs args)
 {
  ((CartSwipeRow)owner).ApplyActionMetrics();
 }
 private void ApplyActionMetrics()
 {
  // Modifier rows get 1-unit margins, tighter padding and 10-point text instead of 16.
  bool modifier=Tree is CartModifierTreeInfo info&&info.Modifier;
  var margin=modifier?new Thickness(1):new Thickness(3);
  if(_void!=null)_void.Margin=margin;
  if(_edit!=null)_edit.Margin=margin;
  foreach(var button in new[]{_voidButton,_priceButton,_quantityButton})
  {
   if(button==null)continue;
   button.MinHeight=0;
   button.Padding=modifier?new Thickness(2,0,2,0):new Thickness(5,2,5,2);
   button.FontSize=modifier?10:16;
   button.VerticalAlignment=System.Windows.VerticalAlignment.Stretch;
  }
 }
 private bool Allowed=>IsEnabled&&IsVisible&&(CanInteract?.Invoke()??false);
 private void RequestAction(string action)
 {
  // Clicks are ignored after the pointer has moved or while swiping, so a swipe that ends over a
  // button does not trigger it.
  if(!Allowed||_suppress||_horizontal)return;
  ActionRequested?.Invoke(this,action);
 }
 private void OnLoaded(object sender,RoutedEventArgs e)
 {
  // Ancestors are looked up again on every load, because the row can move to a different parent.
  OwnerRow=Ancestor<DataGridRow>(this);
  _scroll=Ancestor<ScrollViewer>(this);
  // The handlers are added to the window with handledEventsToo, so moves and releases outside the
  // row still reach the gesture. The null check keeps repeated loads from registering twice.
  if(_window==null)
  {
   var window=Window.GetWindow(this);
   if(window!=null)
   {
    _window=window;
    window.AddHandler(Mouse.PreviewMouseMoveEvent,new MouseEventHandler(RowMouseMove),true);
    window.AddHandler(Mouse.PreviewMouseUpEvent,new MouseButtonEventHandler(RowMouseUp),true);
    window.AddHandler(PreviewTouchMoveEvent,new EventHandler<TouchEventArgs>(RowTouchMove),true);
    window.AddHandler(PreviewTouchUpEvent,new EventHandler<TouchEventArgs>(RowTouchUp),true);
    window.AddHandler(PreviewTouchDownEvent,new EventHandler<TouchEventArgs>(AdditionalTouch),true);
    window.Deactivated+=WindowDeactivated;
   }
  }
  RaiseEvent(new RoutedEventArgs(ReadyEvent,this));
 }
 private void OnUnloaded(object sender,RoutedEventArgs e)
 {
  Close(false);
  if(_window is{} window)
  {
   // New delegates remove the originals because delegate equality compares target and method.
   window.RemoveHandler(Mouse.PreviewMouseMoveEvent,new MouseEventHandler(RowMouseMove));
   window.RemoveHandler(Mouse.PreviewMouseUpEvent,new MouseButtonEventHandler(RowMouseUp));
   window.RemoveHandler(PreviewTouchMoveEvent,new EventHandler<TouchEventArgs>(RowTouchMove));
   window.RemoveHandler(PreviewTouchUpEvent,new EventHandler<TouchEventArgs>(RowTouchUp));
   window.RemoveHandler(PreviewTouchDownEvent,new EventHandler<TouchEventArgs>(AdditionalTouch));
   window.Deactivated-=WindowDeactivated;
   _window=null;
  }
  Retired?.Invoke(this);
  OwnerRow=null;
  _scroll=null;
 }
 private void WindowDeactivated(object? sender,EventArgs e)=>Close(false);
 /// <summary>
 /// A second finger anywhere in the window cancels the current drag.
 /// </summary>
 private void AdditionalTouch(object? sender,TouchEventArgs e)
 {
  if(_dragging&&_touch!=e.TouchDevice.Id)CancelGesture();
 }
 private void RowMouseDown(object sender,MouseButtonEventArgs e)
 {
  // Mouse events promoted from stylus or touch are swallowed, except over buttons, because the
  // touch handlers drive those gestures.
  if(e.StylusDevice!=null){if(Ancestor<ButtonBase>(e.OriginalSource as DependencyObject)==null)e.Handled=true;return;}
  if(!Allowed)return;
  Begin(e.GetPosition(this),null,e.ClickCount,e.OriginalSource as DependencyObject);
  // A press on a button is left unhandled so the button still receives its click.
  if(!_action)e.Handled=true;
 }
 private void RowMouseMove(object sender,MouseEventArgs e)
 {
  if(!_dragging||_touch!=null||e.StylusDevice!=null)return;
  if(e.LeftButton!=System.Windows.Input.MouseButtonState.Pressed)
  {
   CancelGesture();
   return;
  }
  Move(e.GetPosition(this));
  if(_horizontal&&!_action)e.Handled=true;
 }
 private void RowMouseUp(object sender,MouseButtonEventArgs e)
 {
  if(!_dragging||_touch!=null||e.StylusDevice!=null||e.ChangedButton!=MouseButton.Left)return;
  bool consume=!_action;
  Finish(e.GetPosition(this),e.Timestamp);
  if(consume)e.Handled=true;
 }
 private void RowTouchDown(object? sender,TouchEventArgs e)
 {
  if(!Allowed)return;
  // Take(2) stops counting at two. If a drag is already running or more than one finger is over
  // the window, the gesture is cancelled.
  if(_dragging||(_window!=null&&System.Linq.Enumerable.Count(System.Linq.Enumerable.Take(_window.TouchesOver,2))>1))
  {
   CancelGesture();
   return;
  }
  // Touch positions are measured against the window, so dy is not shifted when scrolling moves the
  // row itself.
  Begin(e.GetTouchPoint(_window??(IInputElement)this).Position,e.TouchDevice.Id,1,e.OriginalSource as DependencyObject);
  if(_action)return;
  // The starting scroll offset lets each move set an absolute offset: offset = origin − dy.
  _scrollOrigin=_scroll?.VerticalOffset??0;
  _capturedTouch=e.TouchDevice;
  if(!e.TouchDevice.Capture(this))
  {
   CancelGesture();
   return;
  }
  e.Handled=true;
 }
 private void RowTouchMove(object? sender,TouchEventArgs e)
 {
  if(!_dragging||_touch!=e.TouchDevice.Id)return;
  Move(e.GetTouchPoint(_window??(IInputElement)this).Position,e.TouchDevice);
  if(!_action)e.Handled=true;
 }
 private void RowTouchUp(object? sender,TouchEventArgs e)
 {
  if(!_dragging||_touch!=e.TouchDevice.Id)return;
  bool consume=!_action;
  Finish(e.GetTouchPoint(_window??(IInputElement)this).Position,e.Timestamp);
  if(consume)e.Handled=true;
 }
 /// <summary>
 /// Stopping the animation first makes _origin the position currently on screen, even during an
 /// animation.
 /// </summary>
 private void Begin(Point point,int? touch,int clicks,DependencyObject? source)
 {
  StopAnimation();
  _origin=_translation.X;
  _start=point;
  _touch=touch;
  _clickCount=clicks;
  _dragging=true;
  _horizontal=_vertical=_suppress=false;
  _action=Ancestor<ButtonBase>(source)!=null;
 }
 private void Move(Point point,TouchDevice? touch=null)
 {
  if(!Allowed){CancelGesture();return;}
  double dx=point.X-_start.X,dy=point.Y-_start.Y;
  // For example, dx=12, dy=5 is horizontal because 12 > 5×1.25. dx=10, dy=9 passes the threshold
  // but fits neither ratio, so it stays unclassified, sets _suppress, and is tested again on later
  // moves.
  if(!_horizontal&&!_vertical&&Math.Max(Math.Abs(dx),Math.Abs(dy))>=10)
  {
   CancelTap?.Invoke();
   _suppress=true;
   if(Math.Abs(dx)>Math.Abs(dy)*1.25)
   {
    _horizontal=true;
    if(!_action&&touch==null)CaptureMouse();
   }
   else if(Math.Abs(dy)>Math.Abs(dx)*1.25)_vertical=true;
  }
  // A vertical touch drag closes the row and scrolls instead. Vertical mouse drags do nothing
  // here.
  if(_vertical&&touch!=null&&!_action)
  {
   Side=CartSwipeSide.Closed;Settle(0,false);
   _scroll?.ScrollToVerticalOffset(Math.Max(0,_scrollOrigin-dy));
   return;
  }
  if(!_horizontal||_action)return;
  double next=_origin+dx;
  // Beyond 90 or −164 only 18% of the excess is applied. For example, next=140 gives
  // 90+50×0.18=99.
  _translation.X=next>90?90+(next-90)*.18:next<-164?-164+(next+164)*.18:next;
  ShowActions(_translation.X);
 }
 private void Finish(Point point,int timestamp)
 {
  // The flags are copied before ReleasePointers clears _horizontal and _vertical.
  if(!_dragging)return;bool horizontal=_horizontal,vertical=_vertical,action=_action;int clicks=_clickCount;
  _dragging=false;ReleasePointers();
  if(!Allowed){Close(false);return;}
  if(horizontal)
  {
   _suppress=true;
   // A horizontal drag that began on a button does not change side.
   if(action){Settle(Offset(Side),true);return;}
   // The threshold is 48. For example, X=60 snaps to Void (90), and X=−30 snaps to Closed.
   Side=_translation.X>=48?CartSwipeSide.Void:_translation.X<=-48?CartSwipeSide.Edit:CartSwipeSide.Closed;
   Settle(Offset(Side),true);Revealed?.Invoke(this,Side);return;
  }
  if(vertical){Side=CartSwipeSide.Closed;Settle(0,true);Revealed?.Invoke(this,Side);return;}
  // The pointer moved but was never classified, so the row keeps its side and no tap is reported.
  if(_suppress){Settle(Offset(Side),true);return;}
  // A plain press on a button is left to the button's own click.
  if(action)return;
  // A plain tap closes the row and reports the position, timestamp and click count.
  Side=CartSwipeSide.Closed;Settle(0,true);Revealed?.Invoke(this,Side);
  Tapped?.Invoke(this,new CartRowTap(point,timestamp,clicks));
 }
 private static double Offset(CartSwipeSide side)=>side switch{CartSwipeSide.Void=>90,CartSwipeSide.Edit=>-164,_=>0};
 /// <summary>
 /// Setting _suppress here also blocks a button click that arrives after closing.
 /// </summary>
 internal void Close(bool animate=true)
 {
  _dragging=false;_suppress=true;ReleasePointers();Side=CartSwipeSide.Closed;Settle(0,animate);
 }
 private void CancelGesture()
 {
  CancelTap?.Invoke();
  _dragging=false;_suppress=true;ReleasePointers();Settle(Offset(Side),true);
 }
 private void ReleasePointers()
 {
  _releasing=true;
  // The touch is released only if this row still holds its capture.
  if(_capturedTouch?.Captured==this)_capturedTouch.Capture(null);
  _capturedTouch=null;
  if(IsMouseCaptured)ReleaseMouseCapture();_touch=null;_horizontal=_vertical=false;_releasing=false;
 }
 /// <summary>
 /// Removing the animation would drop X back to its base value, so the on-screen value is written
 /// back.
 /// </summary>
 private void StopAnimation()
 {
  double current=_translation.X;
  _translation.BeginAnimation(TranslateTransform.XProperty,null);
  _translation.X=current;
 }
 private void Settle(double value,bool animate)
 {
  StopAnimation();
  double from=_translation.X;
  // The base value is set to the target so the row stays there when the animation ends. The panels
  // follow the target at once, so closing hides both before the front slides back.
  _translation.X=value;
  ShowActions(value);
  // Animation is skipped when motion is disabled, when system client-area animation is off, or
  // when the distance is under 0.1.
  if(!animate||!MotionEnabled||!SystemParameters.ClientAreaAnimation||Math.Abs(from-value)<.1)return;
  var animation=new DoubleAnimationUsingKeyFrames{Duration=TimeSpan.FromMilliseconds(250)};
  animation.KeyFrames.Add(new SplineDoubleKeyFrame(from,KeyTime.FromPercent(0)));
  animation.KeyFrames.Add(new SplineDoubleKeyFrame(value,KeyTime.FromPercent(1),new KeySpline(.1,.9,.2,1)));
  _translation.BeginAnimation(TranslateTransform.XProperty,animation,HandoffBehavior.SnapshotAndReplace);
 }
 private void ShowActions(double value)
 {
  if(_void!=null)_void.Visibility=value>0?Visibility.Visible:Visibility.Hidden;
  if(_edit!=null)_edit.Visibility=value<0?Visibility.Visible:Visibility.Hidden;
 }
 /// <summary>
 /// Returns the item itself if it matches. The walk follows visual parents for Visual and Visual3D
 /// items and logical parents for the rest, such as text elements.
 /// </summary>
 internal static T? Ancestor<T>(DependencyObject? item) where T:DependencyObject
 {
  for(var current=item;current!=null;current=current is Visual||current is System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(current):LogicalTreeHelper.GetParent(current))
   if(current is T match)return match;
  return null;
 }
}

/// <summary>Which action a swiped cart row shows: none, Void (swiped right) or Edit (swiped left).</summary>
internal enum CartSwipeSide { Closed, Void, Edit }
