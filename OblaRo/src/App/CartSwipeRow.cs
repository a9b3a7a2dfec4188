using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
#endif
using System.Diagnostics;
#if WINDOWS
using UIElement = Microsoft.UI.Xaml.UIElement;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using DependencyObject = Microsoft.UI.Xaml.DependencyObject;
using ViewManagement = Windows.UI.ViewManagement;
#endif

namespace OblaRo.App;

/// <summary>
/// Cart row that slides its front layer over a void tray on the left and an edit tray on the right;
/// the front's X offset comes from the reveal state, and the trays are only visible on the side the
/// front has uncovered.
/// </summary>
public sealed class CartSwipeRow : ContentView {
	private readonly Grid row;
	private readonly Grid stage;
	private readonly Border front;
	private readonly View deleteTray;
	private readonly View editTray;
	private readonly Action select;
	private readonly Action? doubleTap;
	private readonly GraphicsView attentionOverlay;
	private readonly Color ordinary;
	private readonly Color selectedBackground;
	private readonly Color selectedForeground;
	private readonly Color selectedModifierBackground;
	private readonly Dictionary<Label, Color> labelColors;
	private readonly Label[] cells;
	private GraphicsView? modifierBranches;
	private ModifierBranchDrawing? modifierDrawing;
	private bool notified;
	private bool gestureActive;
	private bool selected;
	private bool exactSelected;
	private bool modifier;
	private bool selectionInitialized;
	private IDispatcherTimer? attentionTimer;
	private bool animateAttention;
#if WINDOWS
	private UIElement? native;
#endif
	private uint? pointerId;
	private bool suppressTouchTap;
	private long lastMouseTap;
#if WINDOWS
	private Windows.Foundation.Point lastMouseTapPoint;
	private Windows.Foundation.Point origin;
#endif
	private readonly SwipeRevealState reveal = new(88, 192);
	private readonly AcceptedBorderDrawing attentionDrawing = new();
	private readonly Stopwatch attentionClock = new();
	private bool CurrentModifier => selected && exactSelected && modifier;
	private Color SelectedInk => CurrentModifier ? Colors.White : selectedForeground;

	public CartSwipeRow(Grid row, Color ordinary, Action select, Action remove,
			Action price, Action quantity, Color? selectedBackground = null,
			Color? selectedForeground = null, Action? doubleTap = null) {
		static int Darken(float channel) {
			// Example: a channel of 0.5 becomes 128 in bytes, and 128 * 0.42 = 53.76 rounds to 54.
			// The byte is rounded first so the result matches 8-bit channel maths.
			return (int)Math.Round(Math.Round((double)(channel * 255)) * 0.42, MidpointRounding.AwayFromZero);
		}
		this.row = row;
		this.ordinary = ordinary;
		this.select = select;
		this.doubleTap = doubleTap;
		AppAppearance.Preserve(row);
		this.selectedBackground = selectedBackground ?? Color.FromArgb("#164776");
		this.selectedForeground = selectedForeground ?? Colors.White;
		// Fluent's RGBA AccentDark2 at 42% over pure black, rounded like
		// WinUI 3's RGBA8 channels.
		selectedModifierBackground = AppAppearance.IsSuperLite
			? Colors.Black
			: Color.FromRgb(Darken(this.selectedBackground.Red), Darken(this.selectedBackground.Green),
				Darken(this.selectedBackground.Blue));
		// Only row-0 labels are cells that UpdateCells rewrites, and cells[1] is treated as the
		// description everywhere below. Every label, in any row, keeps its own unselected colour
		// in labelColors.
		cells = row.Children.OfType<Label>().Where(x => Grid.GetRow(x) == 0).ToArray();
		labelColors = row.Children.OfType<Label>().ToDictionary(x => x, x => x.TextColor);
		HeightRequest = row.HeightRequest;
		stage = new Grid { BackgroundColor = Color.FromArgb(AppAppearance.Current.PanelBottom) };
		deleteTray = ActionButton("Void", "red", "\u2715", "pos_delete.png", remove);
		deleteTray.WidthRequest = 88;
		deleteTray.HorizontalOptions = LayoutOptions.Start;
		var c = new Grid { ColumnSpacing = 1, WidthRequest = 192, HorizontalOptions = LayoutOptions.End };
		c.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		c.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		c.Add(ActionButton("Price", "purple", "$$$", null, price));
		c.Add(ActionButton("Quantity", "blue", "123", null, quantity), 1, 0);
		editTray = c;
		front = new Border {
			Content = row,
			Padding = 0,
			StrokeThickness = 0,
			Stroke = Colors.Transparent,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle()
		};
		attentionOverlay = new GraphicsView {
			Drawable = attentionDrawing,
			InputTransparent = true,
			IsVisible = false
		};
		AppAppearance.Preserve(attentionOverlay);
		stage.Add(deleteTray);
		stage.Add(editTray);
		stage.Add(front);
		stage.Add(attentionOverlay);
		Content = stage;
		// The clip keeps the trays and the translated front inside the row's bounds. Math.Max
		// guards against the negative width and height a view reports before layout.
		SizeChanged += (_, _) => stage.Clip = new RectangleGeometry {
			Rect = new Rect(0, 0, Math.Max(0, Width), Math.Max(0, Height))
		};
		SemanticProperties.SetDescription(row, "Product. Swipe right to void. Swipe left to edit price or quantity.");
		Unloaded += (_, _) => StopAttention();
		Paint();
		// The native view changes with the row's handler, so the pointer hooks are dropped before
		// the swap and attached again after it. Load and unload do the same.
		row.HandlerChanging += (_, _) => Detach();
		row.HandlerChanged += (_, _) => Attach();
		Unloaded += (_, _) => Detach();
		Loaded += (_, _) => Attach();
	}

	private View ActionButton(string caption, string tone, string symbol, string? icon, Action action) {
		var p = PosButtonFinish.Current(tone);
		var g = new Grid { Background = p.Background };
		var d = new VerticalStackLayout {
			Spacing = 0,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center,
			InputTransparent = true
		};
		var dense = row.HeightRequest < 44;
		if (AppAppearance.IsSuperLite || dense)
			d.Add(new Label {
				Text = caption == "Price" ? "$$$" : caption == "Quantity" ? "Qty" : "Void",
				FontSize = 17,
				FontAttributes = FontAttributes.Bold,
				TextColor = p.Foreground,
				HorizontalTextAlignment = TextAlignment.Center,
				MaxLines = 1
			});
		else if (icon != null)
			d.Add(new Image { Source = icon, WidthRequest = 24, HeightRequest = 24 });
		else
			d.Add(new Label {
				Text = symbol,
				FontSize = 20,
				FontAttributes = FontAttributes.Bold,
				TextColor = p.Foreground,
				HorizontalTextAlignment = TextAlignment.Center
			});
		if (!AppAppearance.IsSuperLite && !dense)
			d.Add(new Label {
				Text = caption,
				FontSize = 11,
				TextColor = p.Foreground,
				HorizontalTextAlignment = TextAlignment.Center
			});
		g.Add(d);
		var b = new Button { Style = new Style(typeof(Button)), Text = "", Background = new SolidColorBrush(Colors.Transparent), BackgroundColor = Colors.Transparent, BorderWidth = 0, CornerRadius = 0, Padding = 0, MinimumWidthRequest = 44, MinimumHeightRequest = Math.Min(44, row.HeightRequest) };
		SemanticProperties.SetDescription(b, caption == "Price" ? "Edit price $$$" : caption == "Quantity" ? "Edit quantity" : "Void item");
		b.Clicked += (_, _) => {
			Close();
			action();
		};
		g.Add(b);
		AppAppearance.Preserve(g);
		return g;
	}

	public void SetSelected(bool value, bool exact = false) {
		// The first call always paints, even when the values match the defaults, so the initial
		// colours are applied exactly once.
		if (selectionInitialized && selected == value && exactSelected == exact)
			return;
		selected = value;
		exactSelected = exact;
		selectionInitialized = true;
		// Deselecting also closes any revealed tray.
		if (!value) Close();
		PaintSelection();
	}

	private void PaintSelection() {
		row.BackgroundColor = CurrentModifier
			? selectedModifierBackground : selected ? selectedBackground : ordinary;
		foreach (var it in labelColors)
			it.Key.TextColor = selected ? SelectedInk : it.Value;
		// The branch lines follow the description's current colour, so they stay readable against
		// the selected background.
		if (modifierDrawing != null && cells.Length > 1) {
			modifierDrawing.Ink = cells[1].TextColor;
			modifierBranches?.Invalidate();
		}
		UpdateAttentionInk();
	}

	private void UpdateAttentionInk() {
		// The flash border uses the selected ink while the row is selected, otherwise the
		// description colour, then the first cell's colour. With no cells it uses
		// selectedForeground.
		attentionDrawing.Ink = selected ? SelectedInk
			: cells.Length > 1 ? cells[1].TextColor
			: cells.Length > 0 ? cells[0].TextColor
			: selectedForeground;
		if (attentionOverlay.IsVisible)
			attentionOverlay.Invalidate();
	}

	internal void SetModifierTree(CartModifierTreeInfo tree, double scale) {
		// Moving between parent and modifier changes which selected background applies, so the
		// colours are repainted.
		if (modifier != tree.Modifier) {
			modifier = tree.Modifier;
			PaintSelection();
		}
		// Without a description cell there is nothing to indent and no column to put the branch
		// lines in.
		if (cells.Length <= 1) return;
		var description = cells[1];
		// Only parents get the heavier face. Child rows remain visibly
		// lighter than their parent.
		description.FontSize = Math.Max(10d,
			(tree.Modifier ? 12 : tree.Parent ? 17 : 13) * scale);
		// Hard-loaded OpenSans variants keep parents faithfully heavier.
		description.FontFamily = tree.Parent ? "OpenSansSemibold" : "OpenSansRegular";
		description.FontAttributes = tree.Parent ? FontAttributes.Bold : FontAttributes.None;
		// Example: a modifier at depth 2 with scale 1 is inset (2 * 12 + 6) = 30, on top of the 7
		// margin.
		var depthInset = tree.Modifier ? (tree.Depth * 12 + 6) * scale : 0;
		description.Margin = new Thickness(7 * scale + depthInset, 0, 7 * scale, 0);
		if (!tree.Linked && !tree.Parent) {
			if (modifierBranches != null) modifierBranches.IsVisible = false;
			return;
		}
		// The branch view is created lazily and added to the description's column, so rows that
		// are never linked carry no extra view.
		if (modifierBranches == null) {
			modifierDrawing = new ModifierBranchDrawing();
			modifierBranches = new GraphicsView {
				Drawable = modifierDrawing,
				InputTransparent = true,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Fill
			};
			row.Add(modifierBranches, Grid.GetColumn(description), 0);
		}
		modifierDrawing!.Tree = tree;
		modifierDrawing.Scale = (float)scale;
		modifierDrawing.Ink = description.TextColor;
		modifierBranches.Margin = new Thickness(7 * scale, 0, 0, 0);
		// The width covers one more 12-unit step for a parent's downward line and is never
		// narrower than the text inset.
		modifierBranches.WidthRequest = Math.Max(
			(tree.HasChildren ? tree.Depth + 1 : 1) * 12 * scale, depthInset);
		modifierBranches.IsVisible = true;
		modifierBranches.Invalidate();
	}

	public void HighlightAcceptedItem(bool first = true, bool last = true) {
		// Restarting clears any earlier flash's timer first, so only one timer ever runs
		// AttentionTick.
		StopAttention();
		Close();
		animateAttention = !AppAppearance.ReduceEffects;
#if WINDOWS
		animateAttention &= new ViewManagement.UISettings().AnimationsEnabled;
#endif
		// Match WinUI 3's opening Opacity 1 to 0 animation's 0ms boundary
		// exactly; animation start is not guaranteed before the first timer.
		attentionDrawing.First = first;
		attentionDrawing.Last = last;
		UpdateAttentionInk();
		attentionDrawing.Strength = 1;
		attentionOverlay.IsVisible = true;
		attentionOverlay.Invalidate();
		attentionClock.Restart();
		attentionTimer = Dispatcher.CreateTimer();
		// Without animation one 1000ms tick just hides the border. With animation the first tick
		// lands at 760ms, where the fade begins.
		attentionTimer.Interval = TimeSpan.FromMilliseconds(animateAttention ? 760 : 1000);
		attentionTimer.Tick += AttentionTick;
		attentionTimer.Start();
	}

	private void AttentionTick(object? sender, EventArgs args) {
		var ms = attentionClock.Elapsed.TotalMilliseconds;
		// The flash ends at 1000ms, or early if the row was unloaded while the timer was still
		// pending.
		if (!IsLoaded || ms >= 1000) {
			StopAttention();
			return;
		}
		// Match WinUI 3's 100ms fade delay plus 140ms opacity animation.
		if (!animateAttention || ms < 760) return;
		// After 760ms the interval drops to 16ms so the fade is redrawn at frame rate.
		if (attentionTimer != null) attentionTimer.Interval = TimeSpan.FromMilliseconds(16);
		// Linear fade over 240ms. Example: at 880ms the strength is 1 - 120/240 = 0.5.
		attentionDrawing.Strength = (float)Math.Clamp(1 - (ms - 760) / 240, 0, 1);
		attentionOverlay.Invalidate();
	}

	private void StopAttention() {
		if (attentionTimer != null) {
			attentionTimer.Stop();
			attentionTimer.Tick -= AttentionTick;
			attentionTimer = null;
		}
		attentionClock.Reset();
		attentionDrawing.Strength = 0;
		attentionOverlay.IsVisible = false;
	}

	public void UpdateCells(IReadOnlyList<string> values, Color ordinaryText, bool voided) {
		// Values map one-to-one onto the row-0 cells, so a count mismatch is rejected instead of
		// being partly applied.
		if (values.Count != cells.Length)
			throw new ArgumentException("The row columns must keep their existing layout.");
		if (voided) StopAttention();
		var decorations = voided ? TextDecorations.Strikethrough : TextDecorations.None;
		for (var i = 0; i < cells.Length; i++) {
			var cell = cells[i];
			if (cell.Text != values[i]) cell.Text = values[i];
			// The stored colour is updated even while the row is selected, so deselecting later
			// restores the new text colour.
			labelColors[cell] = ordinaryText;
			var colour = selected ? SelectedInk : ordinaryText;
			if (cell.TextColor != colour) cell.TextColor = colour;
			if (cell.TextDecorations != decorations) cell.TextDecorations = decorations;
		}
		UpdateAttentionInk();
	}

	/// <summary>
	/// The half-unit tolerance treats a front that has settled almost exactly at rest as closed.
	/// </summary>
	internal bool HasRevealedActions => Math.Abs(reveal.Offset) > .5;
	internal bool IsSwiping => gestureActive;
	internal void ResetDoubleTap() => lastMouseTap = 0;

	public void Close() {
		reveal.Close();
		Paint();
	}

	private void Paint() {
		deleteTray.IsVisible = reveal.Offset > 0;
		editTray.IsVisible = reveal.Offset < 0;
		front.TranslationX = reveal.Offset;
	}

	private void Begin() {
		reveal.Begin();
		notified = false;
		gestureActive = true;
	}

	private void Move(double dx, double dy) {
		reveal.Move(dx, dy);
		// The first horizontal movement in a gesture selects the row, and only once, so a swipe
		// always acts on the selected item.
		if (reveal.Horizontal && !notified) {
			notified = true;
			select();
		}
		Paint();
	}

	private void End() {
		try {
			// A gesture that never locked to either axis counts as a tap: the row is selected and
			// snaps shut.
			if (!reveal.Horizontal && !reveal.Vertical) {
				select();
				Close();
				return;
			}
			reveal.End();
			Paint();
		} finally {
			gestureActive = false;
		}
	}

	private void Cancel() {
		ResetDoubleTap();
		gestureActive = false;
		reveal.Cancel();
		Paint();
	}

	private void Attach() {
#if WINDOWS
		var u = row.Handler?.PlatformView as UIElement;
		if (u == native)
			return;
#endif
		Detach();
#if WINDOWS
		native = u;
		if (native == null) return;
#endif
		// TranslateX lets touch drive the swipe through manipulation events, while System keeps
		// the built-in touch handling available.
#if WINDOWS
		native.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.System;
#endif
		// Handlers are added with handledEventsToo, so presses still arrive when a child has
		// already handled them.
#if WINDOWS
		native.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(Pressed), true);
		native.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(Moved), true);
		native.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(Released), true);
		native.PointerCanceled += Canceled;
		native.PointerCaptureLost += Lost;
		native.ManipulationStarted += TouchStarted;
		native.ManipulationDelta += TouchMoved;
		native.ManipulationCompleted += TouchEnded;
		native.Tapped += Tapped;
		native.AddHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler(DoubleTapped), true);
#endif
	}

	private void Detach() {
#if WINDOWS
		if (native == null) return;
		native.RemoveHandler(UIElement.PointerPressedEvent, new PointerEventHandler(Pressed));
		native.RemoveHandler(UIElement.PointerMovedEvent, new PointerEventHandler(Moved));
		native.RemoveHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(Released));
		native.PointerCanceled -= Canceled;
		native.PointerCaptureLost -= Lost;
		native.ManipulationStarted -= TouchStarted;
		native.ManipulationDelta -= TouchMoved;
		native.ManipulationCompleted -= TouchEnded;
		native.Tapped -= Tapped;
		native.RemoveHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler(DoubleTapped));
		native = null;
#endif
		// A detached row cannot finish a capture or a double tap, so the pointer and tap tracking
		// are reset.
		pointerId = null;
		gestureActive = false;
		lastMouseTap = 0;
	}

#if WINDOWS
	private void Pressed(object sender, PointerRoutedEventArgs e) {
		// Touch and pen are handled through the manipulation and tap events. A new touch press
		// clears the previous swipe's tap suppression.
		if (e.Pointer.PointerDeviceType != PointerDeviceType.Mouse) { suppressTouchTap = false; return; }
		// Title, amount, and row margins must drag through their transparent
		// parent layout even when WinUI did not hit-test a child Label.
		if (!e.GetCurrentPoint(native).Properties.IsLeftButtonPressed)
			return;
		Begin();
		pointerId = e.Pointer.PointerId;
		// The origin is taken against this view and not the row, so the translated front moving
		// under the pointer does not skew dx.
		origin = e.GetCurrentPoint(Handler?.PlatformView as UIElement).Position;
		native?.CapturePointer(e.Pointer);
		e.Handled = true;
	}
#endif

#if WINDOWS
	private void Moved(object sender, PointerRoutedEventArgs e) {
		if (pointerId != e.Pointer.PointerId) return;
		var p = e.GetCurrentPoint(Handler?.PlatformView as UIElement).Position;
		Move(p.X - origin.X, p.Y - origin.Y);
		e.Handled = true;
	}
#endif

#if WINDOWS
	private void Released(object sender, PointerRoutedEventArgs e) {
		if (pointerId != e.Pointer.PointerId) return;
		var p = e.GetCurrentPoint(Handler?.PlatformView as UIElement).Position;
		// The release position is applied as a final move, so a quick drag with no move events
		// still counts.
		Move(p.X - origin.X, p.Y - origin.Y);
		pointerId = null;
		var tap = !reveal.Horizontal && !reveal.Vertical;
		// The pointer is released through the helper rather than here, and pointerId was already
		// cleared so the resulting capture loss is ignored by Lost.
		WindowsPointerRelease.Defer(native, e.Pointer);
		End();
		e.Handled = true;
		var now = Stopwatch.GetTimestamp();
		var sinceLast = lastMouseTap == 0
			? double.MaxValue : (now - lastMouseTap) * 1000d / Stopwatch.Frequency;
		// The second tap must land within 20 units of the first on both axes and within 450ms of
		// it.
		var areAllOnTheSameRow = Math.Abs(p.X - lastMouseTapPoint.X) <= 20d
			&& Math.Abs(p.Y - lastMouseTapPoint.Y) <= 20d;
		var qualifiesAsDoubleTap = tap
			&& sinceLast >= 0 && sinceLast <= 450d
			&& areAllOnTheSameRow;
		// A qualified double tap clears the marker so a third tap cannot chain.
		lastMouseTap = tap && !qualifiesAsDoubleTap ? now : 0;
		lastMouseTapPoint = p;
		if (qualifiesAsDoubleTap) doubleTap?.Invoke();
	}
#endif

#if WINDOWS
	private void Canceled(object sender, PointerRoutedEventArgs e) {
		// Touch and pen cancellations drop the gesture straight away. A mouse cancellation goes
		// through the pointer-id check in Lost.
		if (e.Pointer.PointerDeviceType != PointerDeviceType.Mouse) {
			gestureActive = false;
			Cancel();
			return;
		}
		Lost(sender, e);
	}
#endif

#if WINDOWS
	private void Lost(object sender, PointerRoutedEventArgs e) {
		if (pointerId != e.Pointer.PointerId)
			return;
		pointerId = null;
		Cancel();
	}
#endif

#if WINDOWS
	private void TouchStarted(object sender, ManipulationStartedRoutedEventArgs e) {
		if (e.PointerDeviceType != PointerDeviceType.Mouse)
			Begin();
	}
#endif

#if WINDOWS
	private void TouchMoved(object sender, ManipulationDeltaRoutedEventArgs e) {
		if (e.PointerDeviceType == PointerDeviceType.Mouse) return;
		Move(e.Cumulative.Translation.X, e.Cumulative.Translation.Y);
		// Once a touch swipe has locked horizontally, the Tapped and DoubleTapped events that
		// follow are ignored until the next press.
		if (reveal.Horizontal)
			suppressTouchTap = true;
		e.Handled = reveal.Horizontal;
	}
#endif

#if WINDOWS
	private void TouchEnded(object sender, ManipulationCompletedRoutedEventArgs e) {
		if (e.PointerDeviceType != PointerDeviceType.Mouse) End();
	}
#endif

#if WINDOWS
	internal bool ContainsNativeInteraction(UIElement root,
			Windows.Foundation.Point point, DependencyObject source) {
		// The source's ancestors are checked first. Failing that, a hit is any point inside this
		// view's on-screen bounds, measured relative to root.
		if (Handler?.PlatformView is not FrameworkElement native)
			return false;
		for (DependencyObject? current = source;
				current != null; current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
			if (ReferenceEquals(current, native))
				return true;
		if (native.ActualWidth <= 0 || native.ActualHeight <= 0)
			return false;
		var bounds = native.TransformToVisual(root).TransformBounds(
			new Windows.Foundation.Rect(0, 0, native.ActualWidth, native.ActualHeight));
		return bounds.Contains(point);
	}
#endif

#if WINDOWS
	private void DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) {
		// Mouse double taps are detected in Released, so they are ignored here to avoid firing
		// twice.
		if (e.PointerDeviceType == PointerDeviceType.Mouse || suppressTouchTap
				|| doubleTap == null)
			return;
		select();
		Close();
		doubleTap();
		e.Handled = true;
	}
#endif

#if WINDOWS
	private void Tapped(object sender, TappedRoutedEventArgs e) {
		if (e.PointerDeviceType == PointerDeviceType.Mouse || suppressTouchTap)
			return;
		select();
		Close();
		e.Handled = true;
	}
#endif

	private sealed class ModifierBranchDrawing : IDrawable {
		internal CartModifierTreeInfo? Tree;
		internal float Scale = 1;
		internal Color Ink = Colors.White;
		public void Draw(ICanvas canvas, RectF area) {
			var tree = Tree;
			if (tree == null) return;
			canvas.StrokeColor = Ink;
			canvas.StrokeSize = 1;
			var step = 12f * Scale;
			var center = area.Height / 2f;
			// Ancestor pipes are full-height while the last sibling's leaf
			// ends at center.
			if (tree.Linked && tree.Modifier) {
				for (var level = 0; level < tree.AncestorContinuation.Count; ++level)
					if (tree.AncestorContinuation[level])
						canvas.DrawLine((level + 0.5f) * step, 0,
							(level + 0.5f) * step, area.Height);
				// Example: at depth 2 with step 12 the pipe runs at x = 18 and the leaf runs from
				// 18 to 24.
				var x = (tree.Depth - 0.5f) * step;
				canvas.DrawLine(x, 0, x, tree.LastSibling ? center : area.Height);
				canvas.DrawLine(x, center, tree.Depth * step, center);
			}
			// Parents draw a line down toward their children.
			if (tree.HasChildren) {
				var childX = (tree.Depth + .5f) * step;
				// The line starts 9 scaled units below the centre, leaving a gap under the
				// parent's text.
				canvas.DrawLine(childX, center + 9 * Scale, childX, area.Height);
			}
		}
	}

	private sealed class AcceptedBorderDrawing : IDrawable {
		internal bool First = true;
		internal bool Last = true;
		internal float Strength;
		internal Color Ink = Colors.White;
		public void Draw(ICanvas canvas, RectF area) {
			// Nothing is drawn at zero strength or in a space too small for a 2-unit stroke.
			if (Strength <= 0 || area.Width <= 2 || area.Height <= 2) return;
			canvas.StrokeColor = new Color(Ink.Red, Ink.Green, Ink.Blue, Strength);
			canvas.StrokeSize = 2;
			canvas.DrawLine(1, 0, 1, area.Height);
			canvas.DrawLine(area.Width - 1, 0, area.Width - 1, area.Height);
			// Only the first and last rows of a group draw the top and bottom edges, so adjacent
			// highlighted rows read as one box.
			if (First) canvas.DrawLine(1, 1, area.Width - 1, 1);
			if (Last) canvas.DrawLine(1, area.Height - 1, area.Width - 1, area.Height - 1);
		}
	}
}
