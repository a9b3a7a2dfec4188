/*
 * Shows an item's description with a photo that loads in the background once the dialog opens.
 * LoadPhoto resolves the image off the UI thread and then fetches a thumbnail. Both steps run
 * under a ten-second timeout linked to the dialog's lifetime token, and the result is dispatched
 * back to the UI. The closing flag, set by Close and OnClosed, keeps a late result from touching
 * the view, and OnClosed cancels the lifetime token so pending work is abandoned.
 */
namespace OblaRo.App;

internal sealed class ItemDetailDialog : PosModalView
{
    private readonly Image photo;
    private readonly Label photoStatus;
    private readonly string imageRoot;
    private readonly string imageName;
    /// <summary>
    /// Cancelled and disposed in OnClosed; each photo load links its timeout to this token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private bool closing;

    internal override bool PreserveParentPresentation => true;

    internal ItemDetailDialog(string description, string imageRoot, string imageName)
    {
        this.imageRoot = imageRoot;
        this.imageName = imageName;
        var card = new VerticalStackLayout { Padding = 22, Spacing = 14 };
        card.Add(PosTheme.Text("Item detail", 25, bold: true));
        var frame = new Grid { HeightRequest = 280 };
        photo = new Image
        {
            Aspect = Aspect.AspectFit,
            IsVisible = false
        };
        // The description doubles as the photo's accessibility text.
        SemanticProperties.SetDescription(photo, description);
        // Shares the frame's cell with the hidden image and stays visible until loading finishes.
        photoStatus = PosTheme.Text("Loading photo…", 16, "#C4D7E8");
        photoStatus.HorizontalTextAlignment = TextAlignment.Center;
        photoStatus.VerticalOptions = LayoutOptions.Center;
        frame.Add(photo);
        frame.Add(photoStatus);
        card.Add(frame);
        card.Add(PosTheme.Text("Description", 14, "#C4D7E8"));
        var text = PosTheme.Text(description, 21, bold: true);
        text.LineBreakMode = LineBreakMode.WordWrap;
        card.Add(text);
        card.Add(PosChoiceDialog.ActionButton("Close", "slate", () => _ = Close()));
        SetCard(card, 560);
    }

    protected override void OnOpened()
    {
        base.OnOpened();
        // Fire-and-forget is acceptable here because LoadPhoto catches its own exceptions.
        _ = LoadPhoto();
    }

    private async Task LoadPhoto()
    {
        // Stays null on timeout, cancellation, a missing source or an error, and each of these
        // ends in "No photo available".
        string? thumbnail = null;
        try
        {
            // Linked to the dialog lifetime so closing abandons the wait for resolution and cancels
            // thumbnail loading as well as the timeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // WaitAsync lets the wait end at the timeout even if Resolve keeps running, since the
            // Task.Run token only prevents the work from starting.
            var source = await Task.Run(() => ProductImages.Resolve(imageRoot, imageName), timeout.Token)
                .WaitAsync(timeout.Token);
            if (source is not null)
                thumbnail = await ProductThumbnailCache.GetAsync(source, timeout.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Item detail photo unavailable", error: ex);
        }
        // Checked again inside the dispatched action, because the dialog can close between this
        // check and the UI callback.
        if (closing) return;
        Dispatcher.Dispatch(() =>
        {
            if (closing) return;
            photo.Source = thumbnail is null ? null : ImageSource.FromFile(thumbnail);
            photo.IsVisible = thumbnail is not null;
            photoStatus.Text = "No photo available";
            photoStatus.IsVisible = thumbnail is null;
            RefreshReactPresentation();
        });
    }

    private async Task Close()
    {
        if (closing) return;
        // Set before awaiting the dismissal, so a second tap does nothing and a photo load that
        // finishes during dismissal is dropped.
        closing = true;
        await DismissAsync();
    }

    protected override void OnClosed()
    {
        closing = true;
        // Cancelling first stops the linked timeout and any resolve or thumbnail wait before the
        // source is disposed.
        lifetime.Cancel();
        lifetime.Dispose();
    }
}

internal sealed class ItemDetailCard : Border
{
    internal required Action OpenDetails { get; init; }
}
