/*
 * Provides station-screen building blocks: a receipt-style text preview that shrinks to fit its
 * width, helpers that lay out header buttons, and a docked on-screen keyboard bound to one Entry
 * at a time. The preview and the dock re-measure on size and handler events and then adjust their
 * own size requests.
 */
using Microsoft.Win32;
using OblaRo.Core;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace OblaRo.App;

sealed class PosDocumentPreview : ContentView
{
	readonly Label document;
	readonly AbsoluteLayout canvas;
	readonly ScrollView scroll;
	/// <summary>
	/// resetScroll makes the next Fit scroll back to the top after the text changes; fitQueued
	/// merges several layout triggers into one dispatched Fit.
	/// </summary>
	bool resetScroll = true, fitQueued;

	public string Text
	{
		get => document.Text ?? "";
		set {
			if (document.Text == value) return;
			document.Text = value;
			resetScroll = true;
			OnPropertyChanged();
			QueueFit();
		}
	}

	internal double PresentationFontSize => document.FontSize;

	public PosDocumentPreview(string text = "", double fontSize = 18)
	{
		document = new() {
			Text = text,
			FontFamily = "Consolas",
			FontSize = fontSize,
			TextColor = PosTheme.C("#EDF7FF"),
			LineBreakMode = LineBreakMode.NoWrap,
			HorizontalTextAlignment = TextAlignment.Start,
			HorizontalOptions = LayoutOptions.Start,
			VerticalOptions = LayoutOptions.Start,
			AnchorX = 0,
			AnchorY = 0,
			InputTransparent = true
		};
		canvas = new() { IsClippedToBounds = true };
		canvas.Add(document);
		scroll = new() {
			Orientation = ScrollOrientation.Vertical,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
			VerticalScrollBarVisibility = ScrollBarVisibility.Default,
			Content = canvas
		};
		var frame = new Grid { Padding = 12 };
		frame.Add(scroll); Content = frame;
		scroll.SizeChanged += (_, _) => QueueFit();
		scroll.HandlerChanged += (_, _) => QueueFit();
		scroll.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ScrollView.Padding)) QueueFit(); };
		document.HandlerChanged += (_, _) => QueueFit();
		Loaded += (_, _) => QueueFit();
	}

	void QueueFit()
	{
		if (fitQueued) return;
		fitQueued = true;
		// Several triggers in one layout pass, such as size, handler and padding, cause only a
		// single Fit on the next dispatcher turn.
		Dispatcher.Dispatch(() => { fitQueued = false; Fit(); });
	}

	void Fit()
	{
		var width = scroll.Width - scroll.Padding.HorizontalThickness;
		var height = scroll.Height - scroll.Padding.VerticalThickness;
		// Before the handler exists or the viewport has a size, measuring gives nothing usable, so
		// Fit waits for a later trigger.
		if (document.Handler is null || width <= 0 || height <= 0) return;
		var measured = ((IView)document).Measure(double.PositiveInfinity, double.PositiveInfinity);
		if (!double.IsFinite(measured.Width) || !double.IsFinite(measured.Height)) return;
		var naturalWidth = Math.Max(1, measured.Width + 2);
		var naturalHeight = Math.Max(1, measured.Height + 2);
		// The label is scaled down, never up. For example, a 400-wide viewport and a measured
		// width of 798 give a natural width of 800 and a scale of 0.5.
		var scale = Math.Min(1, width / naturalWidth);
		// The canvas is at least as tall as the viewport, so short documents are centred
		// vertically and long ones scroll.
		var canvasHeight = Math.Max(height, naturalHeight * scale);
		canvas.WidthRequest = canvas.MaximumWidthRequest = width;
		canvas.HeightRequest = canvas.MaximumHeightRequest = canvasHeight;
		document.Scale = scale;
		// Bounds use the unscaled size because Scale with anchor 0,0 shrinks the label toward its
		// top-left corner. The offsets centre the scaled box: in the example, x = (400 - 800 *
		// 0.5) / 2 = 0.
		AbsoluteLayout.SetLayoutBounds(document, new(
			Math.Max(0, (width - naturalWidth * scale) / 2),
			Math.Max(0, (canvasHeight - naturalHeight * scale) / 2),
			naturalWidth, naturalHeight));
		if (resetScroll) { resetScroll = false; _ = scroll.ScrollToAsync(0, 0, false); }
	}
}

static class PosHeaderActions
{
	internal static Grid Create(double factor, params GlossyButton[] buttons)
	{
		// Each button gets an equal star column. With factor 0.5, the spacing is max(6, 4.5) = 6,
		// the font size is max(10, 5.5) = 10 and the margin is 1, so small factors stop at these
		// minimums.
		var row = new Grid { ColumnSpacing = Math.Max(6, 9d * factor) };
		row.IsClippedToBounds = true;
		row.HorizontalOptions = row.VerticalOptions = LayoutOptions.Fill;
		for (var x = 0; x < buttons.Length; x++) {
			row.ColumnDefinitions.Add(new(GridLength.Star));
			buttons[x].Margin = Math.Max(1, factor);
			buttons[x].HorizontalOptions = buttons[x].VerticalOptions = LayoutOptions.Fill;
			buttons[x].SetFontSize(Math.Max(10, 11d * factor));
			row.Add(buttons[x], x);
		}
		return row;
	}

	/// <summary>
	/// The header needs at least three column definitions. Column 2 becomes Auto so that it takes
	/// the width the controls request.
	/// </summary>
	internal static void AlignWithProducts(Grid header, View products, double headerInset, params View[] controls)
	{
		header.IsClippedToBounds = true;
		header.ColumnDefinitions[2].Width = GridLength.Auto;
		void Fit()
		{
			var width = products.Width - headerInset;
			if (width <= 0) return;
			foreach (var control in controls) {
				control.HorizontalOptions = LayoutOptions.End;
				// The 0.5 tolerance skips WidthRequest writes that would change nothing, since
				// each write can raise SizeChanged and call Fit again.
				if (Math.Abs(control.WidthRequest - width) > .5) control.WidthRequest = width;
			}
		}
		products.SizeChanged += (_, _) => Fit();
		header.SizeChanged += (_, _) => Fit();
		header.Loaded += (_, _) => Fit();
		Fit();
	}
}

sealed class PosKeyboardDock : ContentView
{
	readonly Label caption = CatalogItemVisuals.Label("Choose a text or number field", 13, true, true);
	readonly Label value = CatalogItemVisuals.Label("", 16, false, false);
	readonly Border frame;
	readonly ContentView keys = new();
	readonly Func<bool> canEdit;
	readonly Action? onEnter;
	Entry? target;
	PosTextKeyboard? keyboard;
	PosKeyboardMode mode;
	double rowHeight = 38;
	/// <summary>
	/// Only an Entry that is enabled and not read-only counts as a target, so a field disabled
	/// after SetTarget makes this false again.
	/// </summary>
	public bool HasTarget => target is { IsReadOnly: false, IsEnabled: true };

	public PosKeyboardDock(Func<bool> canEdit, Action? onEnter = null)
	{
		this.canEdit = canEdit;
		IsVisible = false;
		this.onEnter = onEnter;
		var panel = new Grid { RowSpacing = 6 };
		panel.RowDefinitions.Add(new(GridLength.Auto));
		panel.RowDefinitions.Add(new(GridLength.Star));
		var header = new Grid { ColumnSpacing = 16 };
		header.ColumnDefinitions.Add(new(GridLength.Star));
		header.ColumnDefinitions.Add(new(GridLength.Auto));
		caption.VerticalTextAlignment = TextAlignment.Center;
		caption.LineBreakMode = LineBreakMode.TailTruncation;
		caption.MaxLines = 1;
		value.LineBreakMode = LineBreakMode.TailTruncation;
		value.MaxLines = 1;
		value.FontAttributes = FontAttributes.Bold;
		value.VerticalTextAlignment = TextAlignment.Center;
		value.HorizontalTextAlignment = TextAlignment.End;
		header.Add(caption);
		header.Add(value, 1, 0);
		panel.Add(header);
		panel.Add(keys, 0, 1);
		frame = CatalogItemVisuals.Card(panel, 8);
		frame.HorizontalOptions = LayoutOptions.Center;
		frame.Margin = new(12, 4, 12, 4);
		AppAppearance.Preserve(frame);
		Content = frame;
		SizeChanged += (_, _) => FitWidth();
		keys.SizeChanged += (_, _) => keyboard?.FitToHeight(keys.Height);
	}

	public void SetTarget(Entry? entry, string title = "", PosKeyboardMode mode = PosKeyboardMode.Text)
	{
		// The old handler is removed first so the value label follows only the current Entry.
		if (target is not null) target.TextChanged -= TextChanged;
		target = entry is { IsReadOnly: false, IsEnabled: true } ? entry : null;
		this.mode = mode;
		FitWidth();
		if (target is not null) target.TextChanged += TextChanged;
		caption.Text = target is null ? "Choose a text or number field" : title;
		value.Text = target?.Text ?? "";
		// The keys stay disabled when editing is not allowed, though the caption still shows the
		// field.
		keys.IsEnabled = HasTarget && canEdit();
		if (IsVisible) Bind();
	}

	public bool Show(bool visible)
	{
		// Returns false, leaving the visibility as it was, when asked to show without an editable
		// target or while canEdit says no. Hiding always succeeds.
		if (visible && (!HasTarget || !canEdit())) return false;
		IsVisible = visible;
		if (visible) {
			Bind();
			target?.Focus();
		}
		return true;
	}

	public void Resize(double availableHeight)
	{
		if (!IsVisible || availableHeight <= 0) return;
		// Height is 68% of the space, held between 214 and 270, but never more than the space
		// itself. For 300 available, 204 becomes 214, and the row height is (214 - 84) / 5 = 26.
		// For 200 available, the height is 200 and the row height stays at its floor of 26.
		HeightRequest = Math.Min(availableHeight, Math.Min(270, Math.Max(214, availableHeight * 0.68)));
		rowHeight = Math.Max(26, (HeightRequest - 84) / 5);
		// Once the keys area has a height, the keyboard fits to that height. Before then, it uses
		// the computed row height.
		if (keys.Height > 0) keyboard?.FitToHeight(keys.Height);
		else keyboard?.SetRowHeight(rowHeight);
		FitWidth();
	}

	void FitWidth()
	{
		var numeric = mode != PosKeyboardMode.Text;
		// Numeric layouts stop at 460 and text layouts at 960. When a width is known, 24 is
		// subtracted for the frame's side margins, with a floor of 180.
		var desired = Math.Min(numeric ? 460 : 960,
			Width > 0 ? Math.Max(180, Width - 24) : numeric ? 460 : 960);
		frame.WidthRequest = desired;
		value.MaximumWidthRequest = desired * 0.55;
		value.FontSize = numeric ? 20 : 16;
	}

	void Bind()
	{
		if (target is null) return;
		// The keyboard is created once and then retargeted. Its predicate checks visibility,
		// target and canEdit again when a key is pressed, not only when it is bound.
		if (keyboard is null) keys.Content = keyboard = new(target, mode, rowHeight, () => IsVisible && HasTarget && canEdit(), onEnter);
		else keyboard.SetInput(target, mode);
		keyboard.FitToHeight(keys.Height);
	}

	void TextChanged(object? sender, TextChangedEventArgs args) => value.Text = args.NewTextValue;
}
