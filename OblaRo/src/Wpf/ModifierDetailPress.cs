using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace OblaRo.Wpf;

/// <summary>
/// Tells a tap on a tile from a hold (ModifierPanel, RestaurantCatalogPanel). A press held past the
/// delay marks the tile ready; releasing it then opens the tile's detail, and the click that
/// follows is refused by AllowPress. Scrolling, Cancel and Clear end a press in progress.
/// </summary>
internal sealed class ModifierDetailPress : IDisposable
{
    private static readonly TimeSpan HoldDelay = TimeSpan.FromMilliseconds(650);
    private readonly ScrollViewer _scroll;
    private readonly Func<bool> _blocked;
    private readonly Action<Button> _open;
    private readonly Action<Button, bool> _ready;
    private readonly DispatcherTimer _timer;
    private readonly HashSet<Button> _buttons = new();
    private Button? _pressed;
    private bool _held;
    private Button? _consumed;
    private bool _disposed;

    public ModifierDetailPress(ScrollViewer scroll, Func<bool> blocked, Action<Button> open, Action<Button, bool> ready)
    {
        _scroll = scroll;
        _blocked = blocked;
        _open = open;
        _ready = ready;
        _timer = new DispatcherTimer { Interval = HoldDelay };
        _timer.Tick += (_, _) => Armed();
        _scroll.ScrollChanged += Scrolled;
    }

    /// <summary>Watches the button's presses; registering the same button again does nothing.</summary>
    public void Register(Button button)
    {
        if (_disposed || !_buttons.Add(button)) return;
        button.PreviewMouseLeftButtonDown += Pressed;
        button.PreviewMouseLeftButtonUp += Released;
        button.MouseLeave += Left;
    }

    /// <summary>False for the click that ends a hold (and while blocked); true for a plain tap.</summary>
    public bool AllowPress(Button button)
    {
        if (_consumed == button)
        {
            _consumed = null;
            return false;
        }
        return !_disposed && !_blocked();
    }

    /// <summary>Ends any press in progress without opening detail.</summary>
    public void Cancel()
    {
        _timer.Stop();
        var pressed = _pressed;
        var held = _held;
        _pressed = null;
        _held = false;
        if (pressed is not null && held) _ready(pressed, false);
    }

    /// <summary>Cancels and forgets every registered button (the tiles are being rebuilt).</summary>
    public void Clear()
    {
        Cancel();
        _consumed = null;
        foreach (var button in _buttons)
        {
            button.PreviewMouseLeftButtonDown -= Pressed;
            button.PreviewMouseLeftButtonUp -= Released;
            button.MouseLeave -= Left;
        }
        _buttons.Clear();
    }

    public void Dispose()
    {
        if (_disposed) return;
        Clear();
        _scroll.ScrollChanged -= Scrolled;
        _disposed = true;
    }

    private void Pressed(object sender, MouseButtonEventArgs e)
    {
        Cancel();
        _consumed = null;
        if (_disposed || _blocked() || sender is not Button button) return;
        _pressed = button;
        _timer.Start();
    }

    private void Armed()
    {
        _timer.Stop();
        if (_pressed is null || _blocked()) { Cancel(); return; }
        _held = true;
        _ready(_pressed, true);
    }

    private void Released(object sender, MouseButtonEventArgs e)
    {
        var button = _pressed;
        bool held = _held;
        Cancel();
        if (button is null || !held || !ReferenceEquals(sender, button) || _blocked()) return;
        _consumed = button;
        _open(button);
    }

    private void Left(object sender, MouseEventArgs e)
    {
        if (ReferenceEquals(sender, _pressed)) Cancel();
    }

    private void Scrolled(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange != 0 || e.HorizontalChange != 0) Cancel();
    }
}
