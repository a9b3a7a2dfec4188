/*
 * Keeps a sliding window of realized views over a CollectionView's items, so only rows in the
 * current range get controls built from the item template. Each entry point first calls
 * ReadSource, which rebuilds the item snapshot whenever the source, template or item identities
 * change, clears all rows and mints a new Generation. Callers pass that generation back to
 * MoveWindow and TrySelect, so requests tied to older data are refused. FillWindow then retires
 * rows outside Offset to Offset plus requestedCount and creates views for the missing indices.
 * Scroll and selection changes update the ScrollIndex, ScrollPosition and ScrollRevision state and
 * may move Offset so the target falls inside the window.
 */
namespace OblaRo.App;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading.Channels;
using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;
using OblaRo.Kitchen;
using OblaRo.Connection;
using Connection = OblaRo.Connection;

internal sealed class ReactCollectionWindow : IDisposable
{
    /// <summary>
    /// Upper bound on the count accepted by MoveWindow.
    /// </summary>
    internal const int MaximumRows = 120;
    internal sealed record Row(int Index, object Item, View View);
    private readonly CollectionView owner;
    private readonly Dictionary<int, Row> visible = [];
    /// <summary>
    /// Receives each view as it leaves the window, before its BindingContext is cleared.
    /// </summary>
    private readonly Action<View> retire;
    private readonly Action refresh;
    private object[] items = [];
    private object? source;
    private DataTemplate? template;
    private INotifyCollectionChanged? notifications;
    private object? selected;
    /// <summary>
    /// Window size used until MoveWindow supplies another.
    /// </summary>
    private int requestedCount = 60;
    private bool disposed;
    internal string Generation { get; private set; } = Guid.NewGuid().ToString("N");
    internal int Total => items.Length;
    internal int Offset { get; private set; }
    internal int Count => visible.Count;
    /// <summary>
    /// Sorted by index and copied to a new array on every read.
    /// </summary>
    internal IReadOnlyList<Row> Rows => visible.Values.OrderBy(row => row.Index).ToArray();
    /// <summary>
    /// Incremented on every scroll request, so observers see a new request even when index and
    /// position repeat.
    /// </summary>
    internal long ScrollRevision { get; private set; }
    internal int ScrollIndex { get; private set; } = -1;
    internal string ScrollPosition { get; private set; } = "MakeVisible";
    internal double Estimate
    {
        get
        {
            // Takes the first dictionary row. HeightRequest 40 with top and bottom margins of 8
            // gives 60. HeightRequest 10 with no margins gives 14, raised to 24. No rows or no
            // explicit height gives 72.
            var row = visible.Values.FirstOrDefault()?.View;
            return row is not null && row.HeightRequest > 0
                ? Math.Max(24, row.HeightRequest + row.Margin.Top + row.Margin.Bottom + 4)
                : 72;
        }
    }

    internal ReactCollectionWindow(CollectionView owner, Action<View> retire, Action? refresh = null)
    {
        this.owner = owner;
        this.retire = retire;
        // A no-op default lets later calls skip a null check.
        this.refresh = refresh ?? (() => { });
        owner.ScrollToRequested += ScrollRequested;
    }

    internal void Capture()
    {
        if (disposed) return;
        ReadSource();
        if (!Same(selected, owner.SelectedItem))
        {
            selected = owner.SelectedItem;
            // Scrolls only when the new selection is found in the snapshot. A null selection
            // yields -1.
            var selectedIndex = selected is null ? -1 : Array.FindIndex(items, item => Same(item, selected));
            if (selectedIndex >= 0) RequestScroll(selectedIndex, "MakeVisible");
        }
        FillWindow();
    }

    private void ReadSource()
    {
        var snapshot = owner.ItemsSource?.Cast<object>().ToArray() ?? [];
        // When the source reference, the template, the length and every element match, rows and
        // generation are kept as they are.
        if (source == owner.ItemsSource && template == owner.ItemTemplate &&
            snapshot.Length == items.Length && Enumerable.Range(0, snapshot.Length).All(index => Same(snapshot[index], items[index])))
            return;
        // Resubscribes only when the source reference changes. In-place mutations keep the
        // existing subscription.
        if (source != owner.ItemsSource)
        {
            if (notifications is not null) notifications.CollectionChanged -= SourceChanged;
            notifications = owner.ItemsSource as INotifyCollectionChanged;
            if (notifications is not null) notifications.CollectionChanged += SourceChanged;
        }
        ClearRows();
        source = owner.ItemsSource;
        template = owner.ItemTemplate;
        items = snapshot;
        // A fresh generation invalidates every offset and index handed out before this reset.
        Generation = Guid.NewGuid().ToString("N");
        Offset = 0;
        selected = null;
        ScrollIndex = 0;
        ScrollPosition = "Start";
        ScrollRevision++;
    }

    // Native controls are materialized only for rows intersecting the window;
    // every other item remains data.
    private void FillWindow()
    {
        // With Total 100 and requestedCount 60, Offset is clamped to 0..40. With Total 30, it is
        // forced to 0.
        Offset = Math.Clamp(Offset, 0, Math.Max(0, Total - Math.Min(requestedCount, Total)));
        var stop = Math.Min(Total, Offset + requestedCount);
        // Keys are copied first so rows can be removed while iterating.
        foreach (var index in visible.Keys.Where(index => index < Offset || index >= stop).ToArray())
        {
            Retire(visible[index]);
            _ = visible.Remove(index);
        }
        for (var index = Offset; index < stop; index++)
        {
            if (visible.ContainsKey(index)) continue;
            var item = items[index];
            var selector = owner.ItemTemplate as DataTemplateSelector;
            // A selector picks a template per item. Otherwise the single template is used.
            var template = selector is not null ? selector.SelectTemplate(item, owner) : owner.ItemTemplate;
            var content = template?.CreateContent();
            // A ViewCell is unwrapped to its View.
            var view = content as View ?? (content as ViewCell)?.View;
            if (view is null) throw new InvalidOperationException("Collection template must produce a view.");
            view.BindingContext = item;
            visible.Add(index, new Row(index, item, view));
        }
    }

    // A generation fences the window cursor against callbacks minted by older data.
    internal bool MoveWindow(string generation, int offset, int count)
    {
        if (disposed || count < 1 || count > MaximumRows || offset < 0) return false;
        ReadSource();
        // An offset past the last item is rejected. A valid but late offset is clamped by
        // FillWindow, so Total 100, offset 90 and count 60 yields Offset 40.
        if (generation != Generation || offset > Math.Max(0, Total - 1)) return false;
        Offset = offset;
        requestedCount = count;
        FillWindow();
        return true;
    }

    internal bool TrySelect(string generation, int index)
    {
        if (disposed || owner.SelectionMode != SelectionMode.Single) return false;
        ReadSource();
        // The index must be realized, and the snapshot must still hold the same item there.
        if (generation != Generation || !visible.TryGetValue(index, out var row) || !Same(items[index], row.Item)) return false;
        // Recording the selection first means the next Capture sees no change and does not scroll.
        selected = row.Item;
        owner.SelectedItem = row.Item;
        return true;
    }

    internal bool Owns(View view, object? item)
    {
        if (disposed) return false;
        ReadSource();
        // True only when the view is realized here and still paired with the same item.
        return visible.Values.Any(row => ReferenceEquals(row.View, view) && Same(row.Item, item));
    }

    private void ScrollRequested(object? sender, ScrollToRequestEventArgs args)
    {
        if (disposed) return;
        ReadSource();
        // Position mode uses the given index. Other modes locate the item in the snapshot.
        var index = args.Mode == ScrollToMode.Position ? args.Index : Array.FindIndex(items, item => Same(item, args.Item));
        if (index is < 0 || index >= Total) return;
        RequestScroll(index, args.ScrollToPosition.ToString());
        refresh();
    }

    private void RequestScroll(int index, string position)
    {
        ScrollIndex = index;
        ScrollPosition = position;
        ScrollRevision++;
        // With requestedCount 60, a target at 200 outside the window sets Offset to 180, placing
        // it a third into the window. Views are realized on the next FillWindow.
        if (index < Offset || index >= Offset + requestedCount)
            Offset = Math.Max(0, index - (requestedCount / 3));
    }

    /// <summary>
    /// Only triggers refresh. The snapshot comparison happens on the next ReadSource.
    /// </summary>
    private void SourceChanged(object? sender, NotifyCollectionChangedEventArgs args) => refresh();

    /// <summary>
    /// Reference types match only by identity. Value types match by Equals when their runtime types
    /// are equal.
    /// </summary>
    private static bool Same(object? left, object? right) =>
        ReferenceEquals(left, right) || left is not null && right is not null && left.GetType().IsValueType &&
        left.GetType() == right.GetType() && left.Equals(right);

    private void Retire(Row row)
    {
        retire(row.View);
        row.View.BindingContext = null;
    }

    private void ClearRows()
    {
        foreach (var row in visible.Values) Retire(row);
        visible.Clear();
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set first so every entry point returns early afterwards.
        disposed = true;
        owner.ScrollToRequested -= ScrollRequested;
        if (notifications is not null) notifications.CollectionChanged -= SourceChanged;
        notifications = null;
        ClearRows();
        items = [];
        source = null;
        template = null;
        selected = null;
    }

}
