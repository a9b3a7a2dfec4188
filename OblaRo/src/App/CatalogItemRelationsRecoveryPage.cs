/*
 * Shows a relations panel in a modal card with a title and a Close button, and exposes Answer, a
 * task that completes with null when the dialog closes. SetPanel must be called to build the
 * card's content.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CatalogItemRelationsRecoveryPage : PosModalView {
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not run inline inside Finish
    /// or OnClosed.
    /// </summary>
    readonly TaskCompletionSource<CatalogItemSave?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    CatalogItemRelationsPanel? panel;

    public Task<CatalogItemSave?> Answer => answer.Task;

    public CatalogItemRelationsRecoveryPage() {
    }

    public void SetPanel(CatalogItemRelationsPanel value) {
        panel = value;
        var root = new VerticalStackLayout { Spacing = 12, Padding = 20 };
        root.Add(CatalogItemVisuals.Label("Saved item tab", 26, true));
        root.Add(panel);
        root.Add(CatalogItemVisuals.Button("Close", () => {
            // Close is ignored while the panel is busy.
            if (panel!.Busy) {
                return;
            }
            Finish();
        }, "red"));
        SetCard(root, 1120, 800);
    }

    public Task ShowChild(PosModalView view) => ShowChildDialogAsync(view);

    async Task Finish() {
        await DismissAsync();
        // TrySetResult lets Finish and OnClosed both try to complete Answer; only the first call
        // takes effect.
        answer.TrySetResult(null);
    }

    protected override void OnClosed() => answer.TrySetResult(null);
}
