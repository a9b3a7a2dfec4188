/*
 * Keeps a bounded cache of Sale grid product photos, keyed by name without regard to case, and
 * loads missing photos in the background. Retain decides which names are wanted and cancels the
 * rest. GetOrLoadPhoto serves a cached photo, or starts a load for a wanted name and returns the
 * empty photo while it runs. Load runs at most two loads at a time and calls changed only for an
 * entry that is still current. One lock guards the shared state, and Retain cancels entries and
 * Load raises changed outside it.
 */
namespace OblaRo.App;

internal sealed record SaleProductPhoto(
    string Image,
    string Preview = "",
    string ImageSmall = "",
    int ImageWidth = 0,
    int ImageSmallWidth = 0)
{
    internal static readonly SaleProductPhoto Empty = new("");
}

/// <summary>
/// The Sale grid's image working set: the current and neighbouring pages may hold at most 48 images.
/// </summary>
internal sealed class SaleProductPhotoWindow
{
    internal const int MaximumImages = 48;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caps concurrent loads at two, shared by first loads and refreshes.
    /// </summary>
    private readonly SemaphoreSlim decoders = new(2, 2);
    private HashSet<string> wanted = new(StringComparer.OrdinalIgnoreCase);

    internal int Count
    {
        get { lock (gate) return entries.Count; }
    }

    internal string[] Names
    {
        get { lock (gate) return entries.Keys.ToArray(); }
    }

    internal bool IsLoading(string name)
    {
        lock (gate) return entries.TryGetValue(name, out var entry) && !entry.Loaded;
    }

    internal void Retain(IEnumerable<string> names)
    {
        // Blank names are dropped, and only the first 48 remaining names are kept, so entries
        // never exceeds MaximumImages.
        var keep = names
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(MaximumImages)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<Entry> abandoned = [];
        lock (gate)
        {
            wanted = keep;
            foreach (var name in entries.Keys.Where(x => !wanted.Contains(x)).ToArray())
            {
                abandoned.Add(entries[name]);
                entries.Remove(name);
            }
        }
        foreach (var entry in abandoned)
        {
            entry.Cancellation.Cancel();
            // The token source is disposed only after its load has finished, so a load still
            // running never sees a disposed source.
            _ = entry.Work.ContinueWith(_ => entry.Cancellation.Dispose(),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    internal string GetOrLoad(
        string name,
        CancellationToken lifetime,
        Func<string, CancellationToken, Task<string>> load,
        Action changed)
        => GetOrLoadPhoto(
            name,
            lifetime,
            async (file, token) => new SaleProductPhoto(await load(file, token)),
            changed).Image;

    internal SaleProductPhoto GetOrLoadPhoto(
        string name,
        CancellationToken lifetime,
        Func<string, CancellationToken, Task<SaleProductPhoto>> load,
        Action changed)
    {
        lock (gate)
        {
            if (lifetime.IsCancellationRequested || !wanted.Contains(name)) return SaleProductPhoto.Empty;
            // An entry still loading returns its current photo, usually Empty, rather than
            // starting a second load.
            if (entries.TryGetValue(name, out var existing)) return existing.Photo;
            var entry = new Entry(lifetime);
            entries.Add(name, entry);
            entry.Work = Load(name, entry, load, changed);
            return entry.Photo;
        }
    }

    private async Task Load(
        string name,
        Entry entry,
        Func<string, CancellationToken, Task<SaleProductPhoto>> load,
        Action changed)
    {
        var token = entry.Cancellation.Token;
        // The wait sits outside the try, so a wait cancelled before it gets a slot never releases
        // one.
        await decoders.WaitAsync(token);
        try
        {
            var photo = await load(name, token);
            lock (gate) entry.Photo = photo ?? SaleProductPhoto.Empty;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            decoders.Release();
            bool publish;
            lock (gate)
            {
                entry.Loaded = true;
                // A name removed and re-added gets a new Entry, so this reference check stops a
                // stale load from announcing itself.
                publish = !entry.Cancellation.IsCancellationRequested
                    && wanted.Contains(name)
                    && entries.TryGetValue(name, out var current)
                    && ReferenceEquals(current, entry);
            }
            if (publish) changed();
        }
    }

    internal Task WhenCurrentLoadsFinish()
    {
        lock (gate) return Task.WhenAll(entries.Values.Select(x => x.Work).ToArray());
    }

    internal void Refresh(Func<string, CancellationToken, Task<string>> load, Action changed)
    {
        lock (gate)
        {
            // Only entries whose work has completed restart, and each keeps its previous photo
            // until the new load replaces it.
            foreach (var item in entries)
                if (item.Value.Work.IsCompleted)
                    item.Value.Work = Load(
                        item.Key,
                        item.Value,
                        async (file, token) => new SaleProductPhoto(await load(file, token)),
                        changed);
        }
    }

    internal void Clear() => Retain([]);

    private sealed class Entry
    {
        internal readonly CancellationTokenSource Cancellation;
        internal SaleProductPhoto Photo;
        internal bool Loaded;
        internal Task Work;

        public Entry(CancellationToken lifetime)
        {
            // Linked to lifetime, so either the caller's lifetime or Retain can cancel this load.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            Photo = SaleProductPhoto.Empty;
            Work = Task.CompletedTask;
        }
    }
}
