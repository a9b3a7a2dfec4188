/*
 * Runs scripted lifecycle probes against a modal host page and returns the text of each assertion
 * that held, throwing on the first that fails. A test subclass exposes the host's protected show,
 * appear and disappear hooks. Probe dialogs count their open and close callbacks and record a
 * yes/no answer. The scenarios run in sequence on one host: exit with an active and a queued
 * dialog, reappearance, requests while departed, a throwing close callback and a normal accept.
 */
namespace OblaRo.App;

/// <summary>
/// Deterministic probes for ModalHostPage, run only in no-sale previews. They
/// exercise the same host/overlay actions used by ordinary modal dialogs.
/// </summary>
internal static class ModalHostLifecycleChecks
{
    public static async Task<IReadOnlyList<string>> RunAsync(Window window)
    {
        // Refuses to run unless the process was started with one of the two preview flags, so the
        // probes cannot execute in an ordinary session.
        string[] commandLineArguments = Environment.GetCommandLineArgs();
        if (!commandLineArguments.Contains("--weight-entry-preview") &&
            !commandLineArguments.Contains("--memory-lifecycle-preview"))
            throw new InvalidOperationException(
                "Modal lifecycle checks require a no-sale preview.");

        Page original = window.Page ??
            throw new InvalidOperationException("A preview page is required.");
        List<string> passed = new();
        // Each passing condition appends its message, so the returned list reads as the checks in
        // the order they ran. A failing condition throws, and the list is lost with it.
        void Require(bool condition, string text)
        {
            if (!condition)
                throw new InvalidOperationException(text);
            passed.Add(text);
        }
        var host = new TestHost();

        try
        {
            await NativePreviewLifecycle.MountAsync(host,
                () => window.Page = host, "Modal host lifecycle");
            ProbeDialog first = new(), second = new();

            // Host exit while one dialog is active and another is queued.
            Task firstShowing = await NativePreviewLifecycle.ShowModalAsync(first,
                () => host.Show(first), "Host exit");
            Require(first.IsLoaded && first.Opened == 1,
                "Host-exit test mounts its active dialog");
            Task secondShowing = host.Show(second);
            Require(second.Opened == 0 && !secondShowing.IsCompleted,
                "A second ordinary dialog waits for its predecessor");

            // Replacing the window's page takes the host off screen. The next checks expect that
            // to finish both the open dialog and the queued dialog as cancelled.
            window.Page = new ContentPage { Content = new Label {
                Text = "Synthetic replacement page"
            } };
            await WaitFor(Task.WhenAll(firstShowing, secondShowing));
            Require(!await first.Answer && !await second.Answer,
                "Host exit completes active and queued dialogs as cancelled");
            Require(first.Closed == 1 && second.Closed == 1 &&
                second.Opened == 0,
                "Host exit never opens the queued dialog and closes each request once");
            Require(!host.ModalOpen && host.ActiveLayers == 0 && host.SceneEnabled,
                "Host exit removes modal layers and restores the underlying scene");

            // Host reappearing must not resurrect modal requests from the prior
            // lifetime. Exercise both the active modal and a queued request.
            await NativePreviewLifecycle.MountAsync(host,
                () => window.Page = host, "Resumed modal host");
            ProbeDialog resumedFirst = new(), staleSecond = new();
            Task resumedFirstShowing = await NativePreviewLifecycle.ShowModalAsync(resumedFirst,
                () => host.Show(resumedFirst), "Resumed host active modal");
            Task staleSecondShowing = host.Show(staleSecond);
            // Disappearing and reappearing back to back must still cancel the request queued
            // before the disappearance. The queued dialog should close once without ever opening.
            host.LeaveAndReturn();
            await WaitFor(Task.WhenAll(resumedFirstShowing, staleSecondShowing));
            Require(staleSecond.Opened == 0 && staleSecond.Closed == 1 &&
                !await staleSecond.Answer,
                "Reappearing cannot revive requests queued during a prior host lifetime");
            Require(!host.ModalOpen && host.ActiveLayers == 0 && host.SceneEnabled,
                "A resumed host has no obsolete modal layers");

            host.Leave();
            ProbeDialog unavailable = new();
            await WaitFor(host.Show(unavailable));
            Require(unavailable.Opened == 0 && unavailable.Closed == 1 &&
                !await unavailable.Answer,
                "New requests to a departed host finish without opening");
            host.Return();

            // A shutdown failure is reported to its awaiting caller, but it must
            // still remove the overlay and leave the host usable.
            ProbeDialog faulty = new(failOnClose: true);
            Task faultyShowing = await NativePreviewLifecycle.ShowModalAsync(faulty,
                () => host.Show(faulty), "Modal with failing shutdown");
            // Cancelling makes OnClosed throw SyntheticShutdownException. The check counts it as
            // reported only if that exception surfaces from the show task.
            await faulty.Cancel();
            bool reported = false;
            try { await WaitFor(faultyShowing); }
            catch (SyntheticShutdownException)
            { reported = true; }
            Require(reported && faulty.Closed == 1,
                "A shutdown callback failure reaches its awaiting caller once");
            Require(!host.ModalOpen && host.ActiveLayers == 0 && host.SceneEnabled,
                "A failed shutdown still removes its overlay and restores input");
            Require(faulty.Parent is null || !faulty.IsLoaded,
                "A failed shutdown leaves no live modal attached to the host");

            ProbeDialog healthy = new();
            Task healthyShowing = await NativePreviewLifecycle.ShowModalAsync(healthy,
                () => host.Show(healthy), "Modal following failed shutdown");
            Require(healthy.Opened == 1 && healthy.IsLoaded,
                "The modal gate opens a new dialog after a shutdown failure");
            await healthy.Accept();
            await WaitFor(healthyShowing);
            Require(await healthy.Answer && healthy.Closed == 1,
                "Successful dialog results remain intact after lifecycle cleanup");
            Require(!host.ModalOpen && host.ActiveLayers == 0 && host.SceneEnabled,
                "The host returns to its initial state after the regression");
            passed.AddRange(await ModalOpenFailureChecks.RunAsync(window));
        }
        finally
        {
            // Runs even when a check throws, so the preview window gets its original page back
            // either way.
            window.Page = original;
        }

        return passed;
    }

    private sealed class TestHost : ModalHostPage
    {
        public TestHost()
        {
            SetScene(new Label { Text = "Modal lifecycle test · NO SALE" });
        }

        public bool ModalOpen => IsModalOpen;

        /// <summary>
        /// Counts the children that are not control surfaces, minus one, plus the surfaces still
        /// presented or accepting input. The result is zero only when one non-surface child remains
        /// and every surface is hidden and input-transparent.
        /// </summary>
        public int ActiveLayers => ((Grid)Content).Children
            .Count(child => child is not ReactControlSurface) - 1 +
            ((Grid)Content).Children.OfType<ReactControlSurface>().Count(surface =>
                surface.Presented || !surface.InputTransparent);

        public bool SceneEnabled =>
            ((Grid)Content).Children[0] is VisualElement content && content.IsEnabled;

        public Task Show(PosModalView dialog) => ShowDialogAsync(dialog);

        /// <summary>
        /// These call the page's appearing hooks directly, simulating navigation away from and back
        /// to the host without changing the window's page.
        /// </summary>
        public void Leave() => OnDisappearing();
        public void Return() => OnAppearing();
        public void LeaveAndReturn() { OnDisappearing(); OnAppearing(); }
    }

    private sealed class SyntheticShutdownException : Exception;

    private sealed class ProbeDialog : PosModalView
    {
        private readonly bool failOnClose;
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Answer does not run inline inside
        /// OnClosed or Accept when the result is set.
        /// </summary>
        private readonly TaskCompletionSource<bool> answer = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set before dismissing so that OnClosed, if it runs during the dismissal, does not record
        /// a false answer before Accept records true.
        /// </summary>
        private bool accepting;

        public ProbeDialog(bool failOnClose = false)
        {
            this.failOnClose = failOnClose;
            SetCard(new Label { Text = "Synthetic lifecycle dialog" });
        }

        public int Opened { get; private set; }
        public int Closed { get; private set; }
        public Task<bool> Answer => answer.Task;

        public async Task Accept()
        {
            accepting = true;
            await DismissAsync();
            answer.TrySetResult(true);
        }

        public Task Cancel() => DismissAsync();
        protected override void OnOpened() => Opened++;
        /// <summary>
        /// The answer is set before the optional throw, so even a failing close still completes
        /// Answer as false. TrySetResult keeps only the first result.
        /// </summary>
        protected override void OnClosed()
        {
            Closed++;
            if (!accepting) answer.TrySetResult(false);
            if (failOnClose) throw new SyntheticShutdownException();
        }
    }

    /// <summary>
    /// Waits at most three seconds. A task still pending then throws TimeoutException, so a
    /// lifecycle that never completes fails the run instead of hanging it.
    /// </summary>
    internal static Task WaitFor(Task operation) =>
        operation.WaitAsync(TimeSpan.FromSeconds(3));
}
