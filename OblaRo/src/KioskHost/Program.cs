// Headless stand-in for the kiosk's Windows head (src/App/Platforms/Windows), which needs WinUI and cannot run here.
// It does the platform's part and no more: builds the kiosk's MauiApp, runs it on one UI thread with a dispatcher,
// creates App's window as the platform does (App.CreateWindow reads the switches given on this command line, so
// --login-preview, --pos01-preview, --startup-health-preview ... route as on Windows), raises the window's start and
// the page's appearing, and then acts on typed lines from stdin as the user would:
//   tap <text>                        a button or tile by its text (Clicked, Command or TapGestureRecognizer), a list
//                                     row (selects it), a check box or switch by the label beside it (toggles it);
//                                     tap #<n> the one numbered n in `show` (of several with the same text)
//   type <entry> <text> [enter]       Entry.Text of the entry named by its placeholder or its number in `show`;
//                                     a last word "enter" then raises Completed, as the Enter key does
//   enter <entry>                     Completed alone
//   show                              what the current page and a modal on top show
//   web <json>                        the topmost visible HybridWebView of the page (or modal) gets the message as its
//                                     page's script sends it (window.HybridWebView.SendRawMessage); what the kiosk sends
//                                     to any HybridWebView (SendRawMessage, EvaluateJavaScriptAsync) prints as `web> ...`
//   wait <ms>                         lets the kiosk work that long
//   quit                              closes the window, which ends the kiosk (end of input too)
// There are no platform handlers but the web views' stand-in (HeadlessWebView): nothing is drawn, and text and controls measure as empty (see Screen.Layout).
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace OblaRo.KioskHost;

public static class Program
{
    public static int Main()
    {
        var loop = new UiLoop();
        SynchronizationContext.SetSynchronizationContext(loop);
        DispatcherProvider.SetCurrent(new LoopDispatcherProvider(loop, new LoopDispatcher(loop)));
        HeadlessEssentials.Register(loop, Screen.Display);

        var mauiApp = OblaRo.App.MauiProgram.CreateMauiApp();
        var context = new MauiContext(mauiApp.Services);
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new HeadlessPlatform(mauiApp.Services, app);
        var ended = false;
        app.Handler = new HeadlessApplicationHandler(context, closed =>
        {
            // As on Windows, closing the kiosk's only window ends it.
            if (ended) return;
            ended = true;
            closed.Destroying();
            Console.WriteLine("window closed");
            loop.Quit();
        });
        var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
        var screen = new Screen(window);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        screen.Present();

        var input = new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                Console.WriteLine("> " + line);
                var (verb, rest) = Screen.Word(line);
                if (verb == "quit") break;
                if (verb == "wait") { Thread.Sleep(int.TryParse(rest, out var ms) ? ms : 0); continue; }
                try { loop.Send(_ => screen.Act(verb, rest), null); }
                catch (Exception error) { Console.Error.WriteLine("unhandled: " + error); }
            }
            // quit, or the end of input: the user closes the window.
            loop.Post(_ => app.CloseWindow(window), null);
        }) { IsBackground = true, Name = "stdin" };
        input.Start();
        loop.Run();
        return 0;
    }
}

sealed class HeadlessPlatform(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services { get; } = services;
    public IApplication Application { get; } = application;
}

/// <summary>The application's platform side as far as the kiosk reaches it: Application.CloseWindow (the setup page's
/// Exit, the end of the preview checks). Property updates have nothing to draw.</summary>
sealed class HeadlessApplicationHandler(IMauiContext context, Action<IWindow> close) : IElementHandler
{
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext { get; private set; } = context;
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void DisconnectHandler() { }

    public void Invoke(string command, object? args = null)
    {
        if (command == nameof(IApplication.CloseWindow) && args is IWindow window) close(window);
    }
}

/// <summary>HybridWebView's platform side as far as the kiosk reaches it: what the kiosk sends to the page's script
/// prints on stdout; the page's messages come from `web` lines (Screen.Web). Nothing is drawn.</summary>
sealed class HeadlessWebView : IViewHandler
{
    public static void Attach(Element element)
    {
        if (element is HybridWebView { Handler: null } web) web.Handler = new HeadlessWebView();
    }

    public object? PlatformView => null;
    public object? ContainerView => null;
    public bool HasContainer { get; set; }
    public IView? VirtualView { get; private set; }
    IElement? IElementHandler.VirtualView => VirtualView;
    public IMauiContext? MauiContext { get; private set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = (IView)view;
    public void UpdateValue(string property) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }

    public void Invoke(string command, object? args = null)
    {
        if (args is HybridWebViewRawMessage raw) Console.WriteLine("web> " + raw.Message);
        if (args is EvaluateJavaScriptAsyncRequest script)
        {
            Console.WriteLine("web> " + script.Script);
            script.SetResult(null);
        }
    }
}

/// <summary>The user's side: what the window shows and the taps and keys on it.</summary>
sealed class Screen
{
    private static readonly MethodInfo SendTapped = Internal(typeof(TapGestureRecognizer), "SendTapped");
    public static readonly Size Display = new(1920, 1080);
    private readonly Window window;
    private readonly Size size;
    private Page? shown;

    public Screen(Window window)
    {
        this.window = window;
        // Full screen, or the size App gives a preview window.
        size = new Size(window.Width > 0 ? window.Width : Display.Width, window.Height > 0 ? window.Height : Display.Height);
        ((IWindow)window).FrameChanged(new Rect(Point.Zero, size));
        window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) Present(); };
        window.ModalPushed += (_, _) => Present();
        window.ModalPopped += (_, _) => Present();
        window.DescendantAdded += (_, e) => HeadlessWebView.Attach(e.Element);
    }

    private Page? Top => window.Page?.Navigation.ModalStack.LastOrDefault() ?? window.Page;

    /// <summary>As the platform does when a page comes on screen: the old one disappears, the new one appears and is
    /// laid out in the window. (Views load by themselves once they are in the window.)</summary>
    public void Present()
    {
        if (ReferenceEquals(shown, Top)) return;
        shown?.SendDisappearing();
        shown = Top;
        if (shown is null) return;
        foreach (var element in ((IVisualTreeElement)shown).GetVisualTreeDescendants().OfType<Element>()) HeadlessWebView.Attach(element);
        shown.SendAppearing();
        Layout(shown);
    }

    /// <summary>The platform's layout pass: the page gets the window's size and each layout arranges its children in
    /// its own size, again while sizes still change (SizeChanged handlers build content). Text and other controls
    /// have no platform view to measure, so they measure as empty and only what fills its space gets a size.</summary>
    private void Layout(Page page)
    {
        ((IView)page).Measure(size.Width, size.Height);
        ((IView)page).Arrange(new Rect(Point.Zero, size));
        var last = double.NaN;
        for (var pass = 0; pass < 5; pass++)
        {
            var sizes = Arrange(page);
            if (sizes == last) break;
            last = sizes;
        }
    }

    private static double Arrange(IView view)
    {
        if (view is ICrossPlatformLayout layout && view.Frame is { Width: > 0, Height: > 0 } frame)
        {
            layout.CrossPlatformMeasure(frame.Width, frame.Height);
            layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
        }
        var sum = view.Frame.Width + view.Frame.Height;
        foreach (var child in ((IVisualTreeElement)view).GetVisualChildren().OfType<IView>().Where(x => x.Visibility == Visibility.Visible).ToArray())
            sum += Arrange(child) + 1;
        return sum;
    }

    public void Act(string verb, string rest)
    {
        if (Top is not { } page) { Console.WriteLine("no page"); return; }
        Layout(page);
        switch (verb)
        {
            case "show": Show(page); break;
            case "tap": Tap(page, rest); break;
            case "type": Type(page, rest); break;
            case "enter": Type(page, rest + " enter", setText: false); break;
            case "web": Web(page, rest); break;
            default: Console.WriteLine("unknown command: " + verb + " (tap, type, enter, show, web, wait, quit)"); break;
        }
    }

    private void Show(Page page)
    {
        Console.WriteLine($"window: {window.Title} · page: {window.Page?.GetType().Name} {window.Page?.Title}");
        if (!ReferenceEquals(page, window.Page)) Console.WriteLine($"modal: {page.GetType().Name} {page.Title}");
        var inputs = 0; var taps = 0;
        foreach (var (element, kind, text) in Visible(page))
        {
            var off = kind != "label" && !Enabled((VisualElement)element) ? " (off)" : "";
            Console.WriteLine(element switch
            {
                Entry { IsPassword: true } entry => $"  entry {inputs++}: {text} = \"{new string('*', entry.Text?.Length ?? 0)}\"{off}",
                InputView input => $"  entry {inputs++}: {text} = \"{input.Text}\"{off}",
                Picker picker => $"  picker {inputs++}: {text} = \"{picker.SelectedItem}\" [{string.Join(" | ", picker.Items)}]{off}",
                CheckBox box => $"  check #{taps++}: {text} = {(box.IsChecked ? "on" : "off")}{off}",
                Switch toggle => $"  check #{taps++}: {text} = {(toggle.IsToggled ? "on" : "off")}{off}",
                _ when Tappable(kind) => $"  {kind} #{taps++}: {text}{off}",
                _ => $"  {kind}: {text}{off}",
            });
        }
    }

    private static bool Tappable(string kind) => kind is "button" or "tile" or "row" or "check";

    private static void Tap(Page page, string text)
    {
        var numbered = Visible(page).Where(x => Tappable(x.Kind)).ToList();
        var target = text.StartsWith('#') && int.TryParse(text[1..], out var index) && index >= 0 && index < numbered.Count
            ? Enabled((VisualElement)numbered[index].Element) ? numbered[index].Element : null
            : Find(numbered.Where(x => Enabled((VisualElement)x.Element)), text);
        if (target is null) { Console.WriteLine($"no \"{text}\" to tap"); return; }
        if (Press(target)) return;
        Console.WriteLine($"\"{text}\" takes no tap");
    }

    private static bool Press(Element target)
    {
        if (target.Parent is SelectableItemsView list && target.BindingContext is { } item && list.SelectionMode != SelectionMode.None)
        {
            if (list.SelectionMode == SelectionMode.Single) list.SelectedItem = item;
            else if (!list.SelectedItems.Remove(item)) list.SelectedItems.Add(item);
            return true;
        }
        if (target is CheckBox box) { box.IsChecked = !box.IsChecked; return true; }
        if (target is Switch toggle) { toggle.IsToggled = !toggle.IsToggled; return true; }
        if (target is Button button)
        {
            var native = (IButton)button;
            native.Pressed(); native.Released(); native.Clicked();
            return true;
        }
        if (target is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
        {
            SendTapped.Invoke(tap, [view, null]);
            return true;
        }
        // A captioned tile: its caption labels sit over the button or the tapped view that takes the tap.
        return ((IVisualTreeElement)target).GetVisualChildren().OfType<Element>().Any(Press);
    }

    /// <summary>The message of the page's script to the topmost visible web view, raised as its platform handler does.
    /// A screen that fades in once ready is transparent but takes input, one that shows before it takes input is
    /// opaque; the dialogs' surface waits both transparent and input-transparent while no dialog is up.</summary>
    private static void Web(Page page, string message)
    {
        var web = ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<HybridWebView>()
            .LastOrDefault(x => (x.Opacity > 0 || !x.InputTransparent) && Shown(x));
        if (web is null) { Console.WriteLine("no web view"); return; }
        HeadlessWebView.Attach(web);
        ((IHybridWebView)web).RawMessageReceived(message);
    }

    private static void Type(Page page, string rest, bool setText = true)
    {
        var (name, text) = Word(rest);
        var enter = text == "enter" || text.EndsWith(" enter");
        if (enter) text = text[..^"enter".Length].TrimEnd();
        var inputs = Visible(page).Where(x => x.Kind == "input").ToList();
        var input = int.TryParse(name, out var index) && index >= 0 && index < inputs.Count ? inputs[index].Element : Find(inputs, name);
        if (input is not VisualElement field) { Console.WriteLine($"no entry \"{name}\""); return; }
        if (field is InputView { IsReadOnly: true }) { Console.WriteLine($"\"{name}\" is read-only"); return; }
        field.Focus();
        if (setText && field is InputView typed) typed.Text = text;
        if (setText && field is Picker picker)
        {
            var choice = picker.Items.IndexOf(picker.Items.FirstOrDefault(x => x.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? "");
            if (choice < 0) { Console.WriteLine($"no \"{text}\" in {picker.Title}"); return; }
            picker.SelectedIndex = choice;
        }
        if (enter && field is Entry entry) ((IEntry)entry).Completed();
    }

    /// <summary>The element whose text matches: whole text first, then a part; the last one in tree order (the
    /// topmost layer, where dialogs sit).</summary>
    private static Element? Find(IEnumerable<(Element Element, string Kind, string Text)> items, string text)
    {
        var list = items.ToList();
        bool Whole((Element, string, string Text) x) => x.Text.Equals(text, StringComparison.OrdinalIgnoreCase)
            || x.Text.Split(" · ").Any(part => part.Equals(text, StringComparison.OrdinalIgnoreCase));
        return (list.LastOrDefault(Whole).Element)
            ?? list.LastOrDefault(x => x.Text.Contains(text, StringComparison.OrdinalIgnoreCase)).Element;
    }

    /// <summary>Labels, buttons (a Button, or a view with a Caption), tiles (a view with a tap recognizer, shown by
    /// its labels), rows of lists, checks and inputs (entries by placeholder, pickers by title) of the visible tree, in
    /// tree order. What is invisible or fully transparent is not seen.</summary>
    private static IEnumerable<(Element Element, string Kind, string Text)> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false } or VisualElement { Opacity: <= 0 }) yield break;
        switch (element)
        {
            case Label label:
                var text = label.Text ?? string.Concat(label.FormattedText?.Spans.Select(x => x.Text) ?? []);
                if (!string.IsNullOrWhiteSpace(text)) yield return (label, "label", Flat(text));
                yield break;
            case Button button:
                if (!string.IsNullOrWhiteSpace(button.Text)) yield return (button, "button", Flat(button.Text));
                yield break;
            case InputView input and (Entry or Editor):
                yield return (input, "input", input.Placeholder ?? "");
                yield break;
            case Picker picker:
                yield return (picker, "input", picker.Title ?? "");
                yield break;
            case CheckBox or Switch:
                var name = SemanticProperties.GetDescription(element) ?? (element.Parent as IVisualTreeElement)?.GetVisualChildren()
                    .OfType<Label>().Select(x => x.Text).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                yield return (element, "check", Flat(name ?? ""));
                yield break;
            case ItemsView list:
                foreach (var row in Rows(list))
                {
                    yield return (row, "row", string.Join(" · ", Visible(row).Where(x => x.Kind is "label").Select(x => x.Text)));
                    foreach (var item in Visible(row).Where(x => x.Kind != "label")) yield return item;
                }
                if (list.ItemsSource?.Cast<object>().Any() != true && list.EmptyView is string empty)
                    yield return (list, "label", empty);
                yield break;
        }
        if (element.GetType().GetProperty("Caption")?.GetValue(element) is string caption && caption.Length > 0)
        {
            yield return (element, "button", Flat(caption));
            yield break;
        }
        if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
        {
            var parts = ((IVisualTreeElement)view).GetVisualChildren().OfType<Element>().SelectMany(Visible)
                .Where(x => x.Kind is "label" or "button").Select(x => x.Text);
            yield return (view, "tile", string.Join(" · ", parts));
            yield break;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToArray())
            foreach (var item in Visible(child))
                yield return item;
    }

    private static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> Realized = new();

    /// <summary>The rows of a list, made from its item template as the platform's list does (and kept while their
    /// item stays in the list).</summary>
    private static List<View> Rows(ItemsView list)
    {
        var rows = Realized.GetOrCreateValue(list);
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        foreach (var gone in rows.Keys.Except(items).ToList())
        {
            list.RemoveLogicalChild(rows[gone]);
            rows.Remove(gone);
        }
        foreach (var item in items.Where(x => !rows.ContainsKey(x)))
        {
            var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
            var content = template?.CreateContent();
            var row = content as View ?? new Label { Text = item.ToString() };
            row.BindingContext = item;
            list.AddLogicalChild(row);
            rows[item] = row;
        }
        return items.Select(x => rows[x]).ToList();
    }

    private static bool Shown(Element view)
    {
        for (Element? at = view; at is not null; at = at.Parent)
            if (at is VisualElement { IsVisible: false }) return false;
        return true;
    }

    private static bool Enabled(VisualElement view)
    {
        for (Element? at = view; at is not null; at = at.Parent)
            if (at is VisualElement { IsEnabled: false }
                || at is VisualElement { InputTransparent: true } && (ReferenceEquals(at, view) || at is Layout { CascadeInputTransparent: true }))
                return false;
        return true;
    }

    private static string Flat(string text) => string.Join(" ", text.Split((char[])['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>The first word (or a "quoted phrase") and the rest.</summary>
    public static (string First, string Others) Word(string line)
    {
        line = line.TrimStart();
        if (line.StartsWith('"') && line.IndexOf('"', 1) is > 0 and var close)
            return (line[1..close], line[(close + 1)..].Trim());
        var space = line.IndexOf(' ');
        return space < 0 ? (line, "") : (line[..space], line[(space + 1)..].Trim());
    }

    private static MethodInfo Internal(Type type, string name)
        => type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingMethodException(type.FullName, name);
}
