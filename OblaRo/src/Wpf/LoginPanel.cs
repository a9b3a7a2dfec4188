using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Wpf;

/// <summary>
/// The cashier sign-in screen (MainWindow.MountEntryScreens): the employee key is typed or keyed
/// in, Sign in / Exit hand it to the window, and the links open Synchronization, Connection
/// settings, previous versions and a support call. SetBusy and SetVerifying show the window's
/// progress and lock the entry while work runs; Reset clears the key for the next cashier.
/// </summary>
internal sealed class LoginPanel : UserControl, IDisposable
{
    /// <summary>
    /// MaxLength caps typed keys at 32; Press applies the same limit to the on-screen keys.
    /// </summary>
    private readonly PasswordBox _key = new() { FontSize = 30, MaxLength = 32, Height = 56, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _status = Ui.Text("Enter your employee key", 17, false, "Muted");
    private readonly ProgressBar _progress = new() { Height = 6, Minimum = 0, Maximum = 100, Visibility = Visibility.Hidden };
    private readonly OriginalLoginProgress _spinner = new() { Width = 26, Height = 26, Visibility = Visibility.Hidden };
    private readonly OriginalLoginAmbient _ambient = new();
    private readonly PosGrid _entry;
    private bool _disposed;

    internal event Action<string>? SignInRequested;
    internal event Action<string>? ExitRequested;
    internal event Action? SynchronizationRequested;
    internal event Action? ConnectionRequested;
    internal event Action? PreviousVersionsRequested;
    internal event Action? SupportCallRequested;

    internal LoginPanel()
    {
        FontFamily = Ui.OriginalFont;
        Focusable = true;
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(_key, "Employee key");
        _status.TextAlignment = TextAlignment.Center;
        var root = new Grid { Background = Ui.ReduceEffects ? Ui.Brush(Ui.Appearance?.Background ?? "#0B1220")
            : OriginalLoginVisuals.Radial(Ui.Appearance?.PanelTop ?? "#1E3350", Ui.Appearance?.PanelBottom ?? "#13233A",
                Ui.Appearance?.Background ?? "#0B1220", .42, .44, .72) };
        root.Children.Add(_ambient);
        var card = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        card.Children.Add(new Image { Height = 120, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 18),
            Source = Ui.Bitmap(Path.Combine(AppContext.BaseDirectory, "Assets", "galaxy_login.png"), 420) });
        var heading = Ui.Text("Sign in", 28, true);
        heading.TextAlignment = TextAlignment.Center;
        card.Children.Add(heading);
        card.Children.Add(_key);
        _entry = Ui.Grid("56,56,56,56,60", "*,*,*", 6, 6);
        _entry.Margin = new Thickness(0, 12, 0, 0);
        // The keys fill the grid row by row, three per row: index i goes to row i / 3, column i %
        // 3. For example, "Clear" at index 9 lands in row 3, column 0.
        string[] keys = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "Clear", "0", "⌫"];
        for (int i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            Ui.Put(_entry, Ui.Button(key, () => Press(key), "slate", null, 22), i / 3, i % 3);
        }
        // Sign in spans the first two columns of the last row; Exit takes the third.
        Ui.Put(_entry, Ui.Button("Sign in", () => Raise(SignInRequested), "green", null, 20), 4, 0, 1, 2);
        Ui.Put(_entry, Ui.Button("Exit", () => Raise(ExitRequested), "red", null, 20), 4, 2);
        card.Children.Add(_entry);
        var progress = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 6) };
        progress.Children.Add(_spinner);
        _status.Margin = new Thickness(10, 0, 0, 0);
        progress.Children.Add(_status);
        card.Children.Add(progress);
        card.Children.Add(_progress);
        var links = Ui.Grid("48", "*,*", 6, 6);
        links.Margin = new Thickness(0, 16, 0, 0);
        Ui.Put(links, Ui.Button("Synchronization", () => SynchronizationRequested?.Invoke(), "blue", null, 14), 0, 0);
        Ui.Put(links, Ui.Button("Connection settings", () => ConnectionRequested?.Invoke(), "blue", null, 14), 0, 1);
        card.Children.Add(links);
        var more = Ui.Grid("48", "*,*", 6, 6);
        more.Margin = new Thickness(0, 6, 0, 0);
        Ui.Put(more, Ui.Button("Previous versions", () => PreviousVersionsRequested?.Invoke(), "slate", null, 14), 0, 0);
        Ui.Put(more, Ui.Button("Request support call", () => SupportCallRequested?.Invoke(), "slate", null, 14), 0, 1);
        card.Children.Add(more);
        root.Children.Add(card);
        Content = root;
        // Enter is marked handled so it signs in once and goes no further.
        _key.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Raise(SignInRequested);
        };
        // The key box takes focus whenever the panel becomes visible.
        IsVisibleChanged += (_, _) => { if (IsVisible) _key.Focus(); };
    }

    /// <summary>Locks (busy) or unlocks the entry and shows the message; progress is a percent or NaN.</summary>
    internal void SetBusy(bool busy, string? message = null, double progress = double.NaN)
    {
        // After Dispose the panel ignores busy changes, so late progress updates are harmless.
        if (_disposed) return;
        // Busy locks both the keypad and the key box. Raise checks the keypad state, so sign-in
        // and exit are refused while busy.
        _entry.IsEnabled = _key.IsEnabled = !busy;
        _spinner.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        _spinner.IsRunning = busy;
        // With no message, busy keeps the current text and unlocking restores the prompt.
        if (message is not null) _status.Text = message;
        else if (!busy) _status.Text = "Enter your employee key";
        // NaN hides the bar; other values are clamped to 0–100, so 140 shows as full.
        _progress.Visibility = double.IsNaN(progress) ? Visibility.Hidden : Visibility.Visible;
        if (!double.IsNaN(progress)) _progress.Value = Math.Clamp(progress, 0, 100);
        if (!busy) _key.Focus();
    }

    /// <summary>Shows a verification step while the key is checked.</summary>
    internal void SetVerifying(string message) => SetBusy(true, message);

    /// <summary>Clears the key and the messages for the next sign-in.</summary>
    internal void Reset()
    {
        _key.Clear();
        SetBusy(false);
    }

    private void Press(string key)
    {
        // Backspace on an empty key does nothing.
        if (key == "Clear") _key.Clear();
        else if (key == "⌫") { if (_key.Password.Length > 0) _key.Password = _key.Password[..^1]; }
        else if (_key.Password.Length < _key.MaxLength) _key.Password += key;
        _key.Focus();
    }

    private void Raise(Action<string>? request)
    {
        if (!_entry.IsEnabled) return;
        // The key is trimmed, so a key made only of spaces counts as empty and is not handed on.
        var code = _key.Password.Trim();
        if (code.Length == 0) { _status.Text = "Enter your employee key"; _key.Focus(); return; }
        request?.Invoke(code);
    }

    public void Dispose()
    {
        // Dispose runs once; later calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _spinner.Dispose();
        _ambient.Dispose();
    }
}
