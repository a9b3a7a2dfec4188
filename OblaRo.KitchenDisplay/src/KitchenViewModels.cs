/*
 * Turns kitchen ticket snapshots into the strings, brushes and flags a WPF board binds to. A
 * ticket view model holds its current snapshot and, on each new one, reconciles its Items
 * collection by line id, so item view models are updated in place rather than rebuilt. Each item
 * keeps a reference to its ticket because CanEdit depends on the ticket's availability and stage;
 * setting Available therefore pushes a CanEdit refresh to every item. Age, AgeBrush and Accent
 * read the current UTC clock, so they only change on screen when a caller invokes RefreshTime. A
 * stage view model groups tickets for one lane and raises Count whenever its collection changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using OblaRo.Kitchen;

namespace OblaRo.KitchenDisplay;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no argument the compiler supplies the calling member's name, so a property can raise
    /// its own change; the params overload raises one event per name, in the given order.
    /// </summary>
    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    protected void Changed(params string[] names) { foreach (var name in names) Changed(name); }
}

public sealed class KitchenItemViewModel : Observable
{
    /// <summary>
    /// Replaced wholesale by Update; every display property below reads from it, so none holds a
    /// cached value.
    /// </summary>
    private KitchenItemSnapshot _item;
    public KitchenTicketViewModel Ticket { get; }
    public KitchenItemViewModel(KitchenTicketViewModel ticket, KitchenItemSnapshot item)
    {
        Ticket = ticket;
        _item = item;
    }

    public string Id => _item.Line.LineId;
    public bool Prepared => _item.Prepared;
    /// <summary>
    /// The "0.###" format drops trailing zeros and keeps at most three decimals: 2 gives "2", 1.5
    /// gives "1.5", 0.3333 gives "0.333". Invariant culture keeps '.' as the separator.
    /// </summary>
    public string Quantity => _item.Line.Quantity.ToString("0.###", CultureInfo.InvariantCulture);
    public string Name => _item.Line.Name;
    public string Notes => _item.Line.Notes;
    public string Guest => _item.Line.Guest;
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
    public bool HasGuest => !string.IsNullOrWhiteSpace(Guest);
    /// <summary>
    /// Depends on ticket state rather than item state, which is why the ticket's Available setter
    /// calls RefreshAvailability on every item.
    /// </summary>
    public bool CanEdit => Ticket.Available && Ticket.Snapshot.Stage != KitchenStage.Delivered;
    public string AccessibleName => $"{Quantity} {Name}. {(Prepared ? "Prepared. Tap to undo." : "Not prepared. Tap when ready.")}";
    public string CheckText => Prepared ? "✓" : "";
    public Brush CheckBrush => BrushesEx.Get(Prepared ? "#83D4A4" : "#738196");
    public Brush CheckSurface => BrushesEx.Get(Prepared ? "#28543C" : "#23272E");
    public Brush TextBrush => BrushesEx.Get(Prepared ? "#9ABAA6" : "#F3F5F8");
    public Brush Surface => BrushesEx.Get(Prepared ? "#23372C" : "#23272E");

    /// <summary>
    /// Id is not raised because reconciliation only ever pairs a view model with a snapshot of the
    /// same line id.
    /// </summary>
    public void Update(KitchenItemSnapshot item)
    {
        _item = item;
        Changed("Prepared", "Quantity", "Name", "Notes", "Guest", "HasNotes", "HasGuest",
            "CanEdit", "AccessibleName", "CheckText", "CheckBrush", "CheckSurface", "TextBrush", "Surface");
    }

    public void RefreshAvailability() => Changed(nameof(CanEdit));
}

public sealed class KitchenTicketViewModel : Observable
{
    public KitchenTicketSnapshot Snapshot { get; private set; }
    private bool _available = true;
    public ObservableCollection<KitchenItemViewModel> Items { get; } = new();
    public KitchenTicketViewModel(KitchenTicketSnapshot ticket)
    {
        Snapshot = ticket;
        // Builds Items from the initial snapshot; the notifications it raises have no subscribers
        // yet.
        Update(ticket);
    }

    public string Id => Snapshot.TicketId;
    public bool Available
    {
        get => _available;
        set
        {
            // Raises the change and refreshes the items even when the value is unchanged.
            _available = value;
            Changed(nameof(Available));
            foreach (var item in Items) item.RefreshAvailability();
        }
    }
    public string Heading => string.IsNullOrWhiteSpace(Snapshot.TableName)
        ? "Order " + Snapshot.OrderNumber : Snapshot.TableName;
    /// <summary>
    /// Blank parts are dropped before joining; "#" plus the number is never blank, so it always
    /// appears. Source "Web", empty check name and order 42 give "Web · #42".
    /// </summary>
    public string Subtitle => string.Join(" · ", new[] { Snapshot.Source, Snapshot.CheckName,
        "#" + Snapshot.OrderNumber }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public string Route => Snapshot.Route;
    public bool Recalled => Snapshot.Recalled;
    public string Age
    {
        get
        {
            // Over an hour shows hours and minutes (75m30s gives "1h 15m"), otherwise mm:ss (3m5s
            // gives "03:05"). A CreatedAt in the future gives a negative span, which the Math.Max
            // calls clamp to "00:00".
            var age = DateTimeOffset.UtcNow - Snapshot.CreatedAt;
            return age.TotalHours >= 1
                ? $"{Math.Max(0, (int)age.TotalHours)}h {age.Minutes:00}m"
                : $"{Math.Max(0, (int)age.TotalMinutes):00}:{Math.Max(0, age.Seconds):00}";
        }
    }
    /// <summary>
    /// Ready and Delivered tickets use a fixed colour; otherwise the 7-minute threshold is tested
    /// before the 4-minute one, so a 5-minute ticket gets the middle colour and an 8-minute ticket
    /// the top one.
    /// </summary>
    public Brush AgeBrush => BrushesEx.Get(Snapshot.Stage is KitchenStage.Ready or KitchenStage.Delivered
        ? "#83D4A4"
        : (DateTimeOffset.UtcNow - Snapshot.CreatedAt).TotalMinutes >= 7 ? "#FF9D9D"
        : (DateTimeOffset.UtcNow - Snapshot.CreatedAt).TotalMinutes >= 4 ? "#F3C670" : "#E1E8F0");
    public Brush Accent => BrushesEx.Get(Snapshot.Stage is KitchenStage.Ready or KitchenStage.Delivered
        ? "#508664" : (DateTimeOffset.UtcNow - Snapshot.CreatedAt).TotalMinutes >= 7 ? "#B1656E" : "#485566");
    public Brush HeaderSurface => BrushesEx.Get(Snapshot.Stage is KitchenStage.Ready or KitchenStage.Delivered
        ? "#263E31" : "#2A3038");
    /// <summary>
    /// Matches "Paid" and "Unpaid" case-insensitively and passes any other state through unchanged;
    /// the two brushes below compare against the exact label "Paid", so every other state shares
    /// the unpaid colours.
    /// </summary>
    public string PaymentLabel => Snapshot.PaymentState.Equals("Paid", StringComparison.OrdinalIgnoreCase) ? "Paid"
        : Snapshot.PaymentState.Equals("Unpaid", StringComparison.OrdinalIgnoreCase) ? "Pay at register"
        : Snapshot.PaymentState;
    public Brush PaymentSurface => BrushesEx.Get(PaymentLabel == "Paid" ? "#203D30" : "#423724");
    public Brush PaymentBrush => BrushesEx.Get(PaymentLabel == "Paid" ? "#A6DFBB" : "#F3CE87");
    /// <summary>
    /// Counts item view models, so it reflects Items only after Update has finished reconciling.
    /// </summary>
    public string Progress => $"{Items.Count(x => x.Prepared)} of {Items.Count} prepared";
    /// <summary>
    /// The discard arm labels any stage other than the three named ones as "Delivered".
    /// </summary>
    public string StageLabel => Snapshot.Stage switch
    {
        KitchenStage.New => "Not started",
        KitchenStage.Preparing => "Preparing",
        KitchenStage.Ready => "Ready for pickup",
        _ => "Delivered"
    };
    /// <summary>
    /// New and Preparing share the "Order ready" action.
    /// </summary>
    public string ActionLabel => Snapshot.Stage switch
    {
        KitchenStage.Ready => "Deliver  ✓",
        KitchenStage.Delivered => "↶  Recall",
        _ => "Order ready  ✓"
    };
    public Brush ActionSurface => BrushesEx.Get(
        Snapshot.Stage == KitchenStage.Delivered ? "#364153" : "#214568");
    public void RefreshTime() => Changed(nameof(Age), nameof(AgeBrush), nameof(Accent));

    public void Update(KitchenTicketSnapshot ticket)
    {
        Snapshot = ticket;
        var ids = ticket.Items.Select(x => x.Line.LineId).ToHashSet(StringComparer.Ordinal);
        // Walks backwards so each removal does not shift indices still to be checked.
        for (var i = Items.Count - 1; i >= 0; i--)
            if (!ids.Contains(Items[i].Id)) Items.RemoveAt(i);
        // After each step i, Items[0..i] matches the snapshot order. Example: Items [A,B,C] and
        // snapshot [C,D,A]: B is removed, leaving [A,C]; C moves to 0, giving [C,A]; D is inserted
        // at 1, giving [C,D,A]; A is already at 2.
        for (var i = 0; i < ticket.Items.Count; i++)
        {
            var next = ticket.Items[i];
            var existing = Items.FirstOrDefault(x => x.Id == next.Line.LineId);
            // Math.Min keeps the insert index within the collection's current bounds.
            if (existing is null) Items.Insert(Math.Min(i, Items.Count), new KitchenItemViewModel(this, next));
            else
            {
                existing.Update(next);
                var old = Items.IndexOf(existing);
                if (old != i) Items.Move(old, i);
            }
        }
        // Raised after Items is settled so that Progress counts the new item set.
        Changed(nameof(Heading), nameof(Subtitle), nameof(Route), nameof(Recalled),
            nameof(Age), nameof(AgeBrush), nameof(Accent), nameof(HeaderSurface), nameof(PaymentLabel),
            nameof(PaymentSurface), nameof(PaymentBrush), nameof(Progress),
            nameof(StageLabel), nameof(ActionLabel), nameof(ActionSurface));
    }
}

public sealed class StageViewModel : Observable
{
    public KitchenStage Stage { get; }
    public string Name { get; }
    public string DropHint => Stage == KitchenStage.New
        ? "New orders arrive here"
        : "Drop an order here";
    public int Count => Tickets.Count;
    public ObservableCollection<KitchenTicketViewModel> Tickets { get; } = new();
    /// <summary>
    /// Count is derived from Tickets, so every add, remove, move or reset of the collection raises
    /// it.
    /// </summary>
    public StageViewModel(KitchenStage stage, string name) { Stage = stage; Name = name;
        Tickets.CollectionChanged += (_, _) => Changed(nameof(Count)); }
}
