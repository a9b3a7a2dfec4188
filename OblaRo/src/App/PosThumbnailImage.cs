namespace OblaRo.App;

/// <summary>
/// Product thumbnails live in a shared search/table surface. The caller keeps
/// ownership of the source/thumbnail path contract; this control only owns the
/// currently-visible bitmap and releases it promptly when its row is unloaded.
/// Loading starts only once the control is loaded.
/// </summary>
internal sealed class PosThumbnailImage : Image
{
    string filePath = "";
    /// <summary>
    /// Incremented on every cancel; a load finishes only if the revision it started with is still
    /// current.
    /// </summary>
    int revision;
    CancellationTokenSource? loading;

    public string FilePath
    {
        get => filePath;
        set
        {
            // Null is treated as an empty path, and setting the same path again does not reload.
            string requested = value ?? "";
            if (string.Equals(filePath, requested, StringComparison.Ordinal)) return;
            filePath = requested;
            RefreshSource();
        }
    }

    public PosThumbnailImage()
    {
        Loaded += (_, _) => RefreshSource();
        Unloaded += (_, _) =>
        {
            CancelLoad();
            // Search typing creates and discards many of these rows. The image
            // must not retain its decoded bitmap after the row is off screen.
            Source = null;
        };
    }

    void CancelLoad()
    {
        revision++;
        // The field is cleared before Cancel so the load's finally block does not have to clear
        // it.
        var running = loading; loading = null;
        running?.Cancel();
    }

    void RefreshSource()
    {
        CancelLoad();
        // The old bitmap is cleared right away, so the previous product's picture never shows
        // against a new path.
        Source = null;
        bool visibleThumbnail = !AppAppearance.IsSuperLite &&
            !string.IsNullOrWhiteSpace(filePath);
        IsVisible = visibleThumbnail;
        // Before Loaded the control only stores the path; the Loaded handler starts the load
        // later.
        if (!visibleThumbnail || !IsLoaded) return;
        // The call is not awaited; all failures are handled inside LoadSource.
        _ = LoadSource(revision, filePath);
    }

    async Task LoadSource(int request, string requestedPath)
    {
        using var lifetime = new CancellationTokenSource();
        try
        {
            // Publishing the source lets CancelLoad stop this particular load.
            loading = lifetime;
            try
            {
                string? cached = await ProductThumbnailCache.GetAsync(requestedPath, lifetime.Token);
                if (ReadyFor(request, requestedPath, lifetime))
                    Source = ImageSource.FromFile(cached ?? "pos_basket_dark.png");
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                UiDiagnostics.Record("Product thumbnail binding failed", null, null, failure);
                if (ReadyFor(request, requestedPath, lifetime))
                    Source = ImageSource.FromFile("pos_basket_dark.png");
            }
        }
        finally { if (ReferenceEquals(loading, lifetime)) loading = null; }
    }

    bool ReadyFor(int request, string requestedPath, CancellationTokenSource lifetime)
    {
        // A later path, row recycle or switch to Super Lite must not allow an
        // old async thumbnail to repaint this surface.
        return request == revision && IsLoaded && !lifetime.IsCancellationRequested &&
            string.Equals(requestedPath, filePath, StringComparison.Ordinal) &&
            !AppAppearance.IsSuperLite;
    }
}
