/*
 * Runs a self-check that a modal dialog whose open hook throws is closed, reports its error, and
 * does not leave the host blocked; it returns the text of each check that passed. First a bare
 * dialog on a fresh stage page fails on open, attached either before it is placed or after it has
 * loaded. Then failing dialogs go through a modal host, once with the close hook also throwing,
 * and the host's layers and scene input are checked. Last, a healthy dialog is shown and accepted
 * on the same host. The window's original page is put back whether the checks pass or throw.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.App;

/// <summary>Proves modal initialization failures do not wedge the gate or leave input disabled.</summary>
internal static class ModalOpenFailureChecks
{
    public static async Task<IReadOnlyList<string>> RunAsync(Window window)
    {
        string[] args = Environment.GetCommandLineArgs();
        // Either preview flag must be on the command line, or nothing runs.
        if (!args.Contains("--weight-entry-preview") && !args.Contains("--memory-lifecycle-preview"))
            throw new InvalidOperationException("Modal initialization checks require a no-sale preview.");
        Page original = window.Page ?? throw new InvalidOperationException("A preview page is required.");
        List<string> passed = [];
        // The first false condition throws with its text, which ends the whole run.
        void Verify(bool condition, string text)
        {
            if (!condition) throw new InvalidOperationException(text);
            passed.Add(text);
        }
        try
        {
            // With false the dialog is attached before it is placed on the stage; with true it is
            // mounted first and attached only afterwards.
            foreach (bool attachAfterLoad in new[] { false, true })
            {
                var stage = new ContentPage();
                window.Page = stage;
                var dialog = new ProbeDialog(failOnOpen: true);
                // Continuations run asynchronously so the code awaiting this task does not resume
                // inline inside the dialog's error callback.
                var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
                void Attach()
                {
                    // The error callback records the close, takes the dialog off the stage and
                    // hands the error to the waiting code; the second callback throws if any child
                    // is requested.
                    dialog.Attach(error =>
                    {
                        dialog.NotifyClosed();
                        stage.Content = null;
                        failed.TrySetResult(error);
                    }, _ => throw new InvalidOperationException("No child expected"));
                }
                if (!attachAfterLoad) Attach();
                if (attachAfterLoad)
                {
                    await NativePreviewLifecycle.MountAsync(dialog, () => stage.Content = dialog, "Unattached initialization probe");
                    // After mounting with no attach, Opened must still be 0.
                    Verify(dialog.IsLoaded && dialog.Opened == 0, "A loaded but unattached modal does not initialize prematurely");
                    Attach();
                }
                else stage.Content = dialog;
                // The 3-second bound turns a failure that is never routed into a TimeoutException
                // instead of a hang.
                Exception error = await failed.Task.WaitAsync(TimeSpan.FromSeconds(3));
                Verify(error is SyntheticInitializationException && dialog.Opened == 1 && dialog.Closed == 1,
                    $"Initialization failure is routed once from {(attachAfterLoad ? "Attach" : "Loaded")}");
                // OnClosed completed Answer with false, since accepting was never set.
                bool result = await dialog.Answer;
                Verify(!result, $"Failed initialization completes the cancelled dialog result: {attachAfterLoad}");
            }

            var host = new TestHost();
            await NativePreviewLifecycle.MountAsync(host, () => window.Page = host, "Initialization failure host");
            foreach (bool attachAfterLoad in new[] { false, true })
            {
                // On the second pass OnClosed also throws, so this checks that the caller still
                // sees the initialization exception and not the shutdown one.
                var dialog = new ProbeDialog(failOnOpen: true, failOnClose: attachAfterLoad);
                bool reported = false;
                try { await host.Show(dialog).WaitAsync(TimeSpan.FromSeconds(3)); }
                catch (SyntheticInitializationException) { reported = true; }
                Verify(reported && dialog.Opened == 1 && dialog.Closed == 1,
                    $"The host reports initialization failure even when shutdown also fails: {attachAfterLoad}");
                Verify(!host.ModalOpen && host.ActiveLayers == 0 && host.SceneEnabled,
                    $"Initialization failure removes its layer and restores input: {attachAfterLoad}");
            }

            var healthy = new ProbeDialog();
            Task showing = await NativePreviewLifecycle.ShowModalAsync(healthy, () => host.Show(healthy), "Modal following initialization failure");
            Verify(healthy.Opened == 1 && healthy.IsLoaded, "The modal gate remains usable after initialization failures");
            await healthy.Accept();
            await showing.WaitAsync(TimeSpan.FromSeconds(3));
            bool resultAfter = await healthy.Answer;
            Verify(resultAfter && healthy.Closed == 1 && host.SceneEnabled,
                "A subsequent modal accepts input and preserves its result");
        }
        finally { window.Page = original; }
        return passed;
    }

    private sealed class TestHost : ModalHostPage
    {
        public TestHost()
        {
            SetScene(new Label { Text = "Modal initialization test · NO SALE" });
        }
        public bool ModalOpen => IsModalOpen;
        /// <summary>
        /// Every non-surface child except the scene counts, plus each surface that is presented or
        /// still takes input; a scene plus one idle, input-transparent surface gives 1 - 1 + 0 = 0.
        /// </summary>
        public int ActiveLayers => ((Grid)Content).Children.Count(child => child is not ReactControlSurface) - 1 +
            Enumerable.OfType<ReactControlSurface>(((Grid)Content).Children).Count(surface => surface.Presented || !surface.InputTransparent);
        /// <summary>
        /// The scene is taken to be the grid's first child.
        /// </summary>
        public bool SceneEnabled => ((Grid)Content).Children[0] is VisualElement { IsEnabled: true };
        public Task Show(PosModalView dialog) => ShowDialogAsync(dialog);
    }

    private sealed class SyntheticInitializationException : Exception;
    private sealed class SyntheticShutdownException : Exception;

    private sealed class ProbeDialog : PosModalView
    {
        private readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly bool failOnOpen;
        private readonly bool failOnClose;
        private bool accepting;
        public int Opened { get; private set; }
        public int Closed { get; private set; }
        public Task<bool> Answer => answer.Task;

        public ProbeDialog(bool failOnOpen = false, bool failOnClose = false)
        {
            this.failOnOpen = failOnOpen;
            this.failOnClose = failOnClose;
            SetCard(new Label { Text = "Synthetic initialization failure" }, 580);
        }

        public async Task Accept()
        {
            // Set before dismissing so OnClosed does not complete Answer with false first; the
            // later true result would then be ignored.
            accepting = true;
            await DismissAsync();
            answer.TrySetResult(true);
        }

        protected override void OnOpened()
        {
            // Counted before the throw, so a failed open still shows as 1.
            Opened++;
            if (failOnOpen) throw new SyntheticInitializationException();
        }

        protected override void OnClosed()
        {
            Closed++;
            // Answer is completed before the optional throw, so a failing shutdown still leaves
            // the cancelled result.
            if (!accepting) answer.TrySetResult(false);
            if (failOnClose) throw new SyntheticShutdownException();
        }
    }
}
