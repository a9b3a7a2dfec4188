/*
 * Waits up to three seconds for a native view or modal to raise Loaded after mounting or showing
 * it, and turns a timeout into an InvalidOperationException naming it. Each method subscribes
 * before triggering the mount, so an early Loaded is caught, and unsubscribes in finally.
 */
namespace OblaRo.App
{
    internal static class NativePreviewLifecycle
    {
        public static async Task MountAsync(VisualElement view, Action mount, string name)
        {
            TaskCompletionSource loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
            view.Loaded += OnLoaded;
            try
            {
                mount();
                // A view already loaded may not raise Loaded again, so completion is set directly.
                if (view.IsLoaded) loaded.TrySetResult();
                await loaded.Task.WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (TimeoutException ex)
            {
                throw new InvalidOperationException("Native view did not mount: " + name + "; IsLoaded=" + view.IsLoaded, ex);
            }
            finally { view.Loaded -= OnLoaded; }
            return;
            void OnLoaded(object? sender, EventArgs e) => loaded.TrySetResult();
        }

        public static async Task<Task> ShowModalAsync(PosModalView dialog, Func<Task> show, string name)
        {
            TaskCompletionSource loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
            dialog.Loaded += OnLoaded;
            Task? shown = null;
            try
            {
                shown = show();
                // Racing against shown detects a modal that ends before Loaded.
                Task completed = await Task.WhenAny(loaded.Task, shown).WaitAsync(TimeSpan.FromSeconds(3));
                if (completed == shown)
                {
                    // Awaiting shown rethrows its own fault, if any, ahead of the generic error.
                    await shown;
                    throw new InvalidOperationException("Modal ended before native Loaded: " + name);
                }
                await loaded.Task;
                // The still-running show task is returned so the caller can await closing
                // separately.
                return shown;
            }
            catch (TimeoutException ex)
            {
                throw new InvalidOperationException("Modal did not mount: " + name + "; IsLoaded=" + dialog.IsLoaded + "; Showing=" + shown?.Status, ex);
            }
            finally
            {
                dialog.Loaded -= OnLoaded;
            }
            void OnLoaded(object? sender, EventArgs e) => loaded.TrySetResult();
        }
    }
}
