/*
 * This WPF window lets a user request an automated support callback and, separately, authorize a
 * time-limited recording of one OblaRo window for that support case. The callback request is saved
 * as a protected draft before any network call, so every retry resends the same request identity
 * and is checked against the same case. PollAsync asks the server every five seconds whether a
 * recording consent is pending and how the case stands. ShowConsentAsync then builds the consent
 * controls, and RecordAsync records, writes a JSON sidecar and uploads. Videos whose upload is
 * unconfirmed stay on disk and are offered again when the window opens later, and the shared busy
 * flag keeps handlers from overlapping and blocks closing mid-operation.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Remote;
using System.Windows.Media;
using System.Windows.Automation;

namespace OblaRo.Support;

internal sealed class SupportWindow : Window {
    /// <summary>
    /// Cancelled when the window closes. Every server request and the poll delay use its token, so
    /// closing stops outstanding work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    private readonly StackPanel content = new() { Margin = new Thickness(24) };
    private readonly Button start = new() { Content = "Authorize and record", Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12) };
    /// <summary>
    /// Collapsed until a recording is running. RecordAsync shows it and collapses it again on every
    /// exit path.
    /// </summary>
    private readonly Button stop = new() { Content = "Stop recording", Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12), Visibility = Visibility.Collapsed };
    private readonly ComboBox windows = new() { MinWidth = 260, Margin = new Thickness(0, 8, 0, 8) };
    private readonly CheckBox recordConsent = new() { Content = "I authorize recording this OblaRo window for technical support.", Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Linked to lifetime and created fresh for each recording. It is cancelled by the stop button,
    /// the stop hotkey, the time limit or window close, and it is null outside a recording.
    /// </summary>
    private CancellationTokenSource? recording;
    /// <summary>
    /// Comes from the draft, the create or revise response, a pending consent response or a
    /// recovered recording. Status, consent and upload requests are all scoped to this value.
    /// </summary>
    private string? caseId;
    private string? captureId;
    /// <summary>
    /// Non-null means a finished video file is still awaiting confirmed delivery. It is cleared
    /// when the file is deleted or delivered.
    /// </summary>
    private string? retainedVideo;
    /// <summary>
    /// Set while a request, recording or upload is in flight. Button handlers return early while it
    /// is set, and the Closing handler refuses to close.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Once true, the poll loop condition stops further polling, because consent is now handled by
    /// the visible controls.
    /// </summary>
    private bool consentShown;
    private bool pollRunning;
    /// <summary>
    /// This flag and resetShown keep their buttons from being added more than once.
    /// </summary>
    private bool configurationRetryShown;
    private bool resetShown;
    private static string DraftPath => Path.Combine(SupportClient.Root, "callback.protected");

    /// <summary>
    /// State stays "unconfirmed" until a server response is saved. The Pending fields hold detail
    /// changes that are sent with a revise request and merged into Name, Phone and Language only
    /// after the server accepts them.
    /// </summary>
    private sealed record CallbackDraft(string RequestId, string Name, string Phone, string Issue, string StoreName, bool AudioConsent, string? CaseId = null, string State = "unconfirmed", string? PendingName = null, string? PendingPhone = null, string? Language = null, string? PendingLanguage = null);
    /// <summary>
    /// ExpiresAt is compared with the current time in Unix milliseconds when saved recordings are
    /// recovered.
    /// </summary>
    private sealed record SavedRecording(string CaseId, string CaptureId, long ExpiresAt);
    private sealed record LanguageChoice(string Value, string Caption);
    /// <summary>
    /// A recording request skips the callback form, opens without taking focus, and starts polling
    /// once the window has loaded.
    /// </summary>
    public SupportWindow(bool recordingRequest) {
        Title = "OblaRo · Support";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowActivated = !recordingRequest;
        Background = new SolidColorBrush(Color.FromRgb(244, 247, 250));
        Foreground = new SolidColorBrush(Color.FromRgb(20, 40, 58));
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 720 };
        content.Children.Add(new TextBlock { Text = "OblaRo Support", FontSize = 25, FontWeight = FontWeights.Bold });
        if (!recordingRequest) AddRequestForm();
        content.Children.Add(feedback);
        // Runs in both modes, so an undelivered video can be retried from either kind of window.
        AddRecoveredRecordings();
        Closed += (_, _) => { recording?.Cancel(); lifetime.Cancel(); };
        // While busy, closing only cancels the recording and shows a message. The user must close
        // again after the finally block clears busy, which keeps the video file from being
        // abandoned mid-write.
        Closing += (_, e) => {
            if (busy) {
                recording?.Cancel();
                feedback.Text = "Stopping safely. Keep this window open while the recording is saved.";
                e.Cancel = true;
            }
        };
        Loaded += async (_, _) => { if (recordingRequest) await PollAsync(); };
    }
    /// <summary>
    /// Builds the callback form and restores any saved draft. A restored draft locks the fields, so
    /// a retry resends exactly what was saved.
    /// </summary>
    private void AddRequestForm() {
        content.Children.Add(new TextBlock {
            Text = "Request a callback. Support will call you to understand the problem.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 12)
        });

        var store = Field("Store name");
        var name = Field("Your name");
        var phone = Field("Phone including country code (for example +12015550123)");
        var issue = Field("What happened? (optional)");
        issue.AcceptsReturn = true;
        issue.Height = 80;
        issue.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(new TextBlock {
            Text = "Call language / Idioma",
            Margin = new Thickness(0, 10, 0, 4)
        });
        // Spanish is preselected for a new request. A restored draft overrides this with its
        // pending or saved language.
        var language = new ComboBox {
            MinHeight = 40,
            FontSize = 16,
            Padding = new Thickness(8),
            ItemsSource = new[] {
                new LanguageChoice("en", "English"),
                new LanguageChoice("es", "Español")
            },
            DisplayMemberPath = nameof(LanguageChoice.Caption),
            SelectedValuePath = nameof(LanguageChoice.Value),
            SelectedValue = "es"
        };
        // Gives the combo box an accessible name, because the caption above it is a separate
        // TextBlock that is not linked to it.
        AutomationProperties.SetName(language, "Call language / Idioma");
        content.Children.Add(language);

        var permission = new CheckBox {
            Content = new TextBlock {
                Text = "I request an automated support call at this number and agree to recording its audio for technical support.",
                TextWrapping = TextWrapping.Wrap
            },
            Margin = new Thickness(0, 12, 0, 12)
        };
        content.Children.Add(permission);
        var send = new Button { Content = "Call me", Padding = new Thickness(12) };
        content.Children.Add(send);

        // A new GUID is used only when no draft exists. Otherwise the draft's RequestId replaces
        // it, so the original request identity is always resent.
        var requestId = Guid.NewGuid().ToString();
        CallbackDraft? draft = null;
        try {
            // A null result means there is no saved request, and the form starts empty.
            draft = RemoteProtectedFile.Read<CallbackDraft>(DraftPath);
            if (draft is not null) {
                // A draft with a malformed request or case GUID, or without audio consent, goes to
                // the catch below. Sending then stays disabled, so no call can start under a
                // different identity.
                if (!SupportProtocol.IsGuid(draft.RequestId) || !draft.AudioConsent || (draft.CaseId is not null && !SupportProtocol.IsGuid(draft.CaseId)))
                    throw new InvalidDataException("Invalid original callback identity.");
                draft = draft with { Language = SupportCallbackLanguage.Normalize(draft.Language), PendingLanguage = draft.PendingLanguage is null ? null : SupportCallbackLanguage.Normalize(draft.PendingLanguage) };
                requestId = draft.RequestId;
                store.Text = draft.StoreName;
                // Pending values are shown in preference, because those are what a retry will
                // send.
                name.Text = draft.PendingName ?? draft.Name;
                phone.Text = draft.PendingPhone ?? draft.Phone;
                issue.Text = draft.Issue;
                caseId = draft.CaseId;
                language.SelectedValue = SupportCallbackLanguage.Normalize(draft.PendingLanguage ?? draft.Language);
                store.IsReadOnly = name.IsReadOnly = phone.IsReadOnly = issue.IsReadOnly = true;
                language.IsEnabled = false;
                permission.IsChecked = true;
                permission.IsEnabled = false;
                send.Content = "Retry the original callback request";
                feedback.Text = "The previous support request is preserved. Retrying uses its original identity.";
                // With pending edits the retry is a revise. With only a known case, sending stays
                // disabled and the case status is checked after load, so a second create is never
                // sent for an existing case.
                if (draft.PendingName is not null || draft.PendingPhone is not null || draft.PendingLanguage is not null) send.Content = "Retry saved detail update";
                else if (caseId is not null) {
                    send.IsEnabled = false;
                    Loaded += async (_, _) => await OfferExistingCaseAsync();
                }
            }
        }
        catch (Exception ex) {
            // Sending stays disabled for the life of this window. Only a new window without a
            // readable draft can send again.
            send.IsEnabled = false;
            SupportClient.Event(null, "callback_draft_unavailable", ex);
            feedback.Text = "The previous support request could not be recovered. No new call will be started.";
        }
        // Prefills the store name from server configuration only for a fresh form. The second
        // draft check after the await covers a click that created a draft while the lookup was
        // running.
        Loaded += async (_, _) => {
            if (draft is not null) return;
            try {
                var config = await SupportClient.SendAsync(new("callback_config"), lifetime.Token);
                if (config.ok && string.IsNullOrWhiteSpace(store.Text) && draft is null) store.Text = config.storeName ?? "";
            } catch (Exception ex) {
                SupportClient.Event(null, "store_name_lookup_unavailable", ex);
            }
        };
        send.Click += async (_, _) => {
            if (busy) return;
            // The phone number must be a plus sign, then a nonzero digit, then 7 to 14 more
            // digits. For example, +12015550123 has 11 digits and passes, while +0123456789 fails.
            // Name and store must be 1 to 100 characters, and the issue at most 2000.
            if (permission.IsChecked != true || string.IsNullOrWhiteSpace(name.Text) || name.Text.Length > 100 || string.IsNullOrWhiteSpace(store.Text) || store.Text.Length > 100 || !Regex.IsMatch(phone.Text.Trim(), "^\\+[1-9][0-9]{7,14}$") || issue.Text.Length > 2000) {
                feedback.Text = "Enter the store name, your name, phone with country code and authorize the callback.";
                return;
            }
            busy = true;
            send.IsEnabled = false;
            try {
                // The draft is written before any request. A failure or crash after this point
                // makes the next attempt reuse the same RequestId instead of a new one.
                if (draft is null) {
                    var created = new CallbackDraft(requestId, name.Text.Trim(), phone.Text.Trim(), issue.Text, store.Text.Trim(), true, null, "unconfirmed", null, null, SupportCallbackLanguage.Normalize(language.SelectedValue as string), null);
                    RemoteProtectedFile.Write(DraftPath, created);
                    draft = created;
                }
                store.IsReadOnly = name.IsReadOnly = phone.IsReadOnly = issue.IsReadOnly = true;
                language.IsEnabled = false;
                permission.IsChecked = true;
                permission.IsEnabled = false;
                var pending = draft.PendingName is not null || draft.PendingPhone is not null || draft.PendingLanguage is not null;
                var callLanguage = SupportCallbackLanguage.Normalize(draft.PendingLanguage ?? draft.Language);
                // Only English calls require the server to confirm language support. Spanish skips
                // this check, and the special exception code selects a dedicated message below.
                if (callLanguage == "en") {
                    var config = await SupportClient.SendAsync(new("callback_config"), lifetime.Token);
                    if (!config.ok) throw new IOException("Support configuration was not confirmed.");
                    if (!config.languageSelectionSupported) throw new SupportGatewayException(null, "SUPPORT_LANGUAGE_UPDATE_REQUIRED");
                }
                var response = await SupportClient.SendAsync(new(pending ? "revise" : "create", null, draft.PendingName ?? draft.Name, draft.PendingPhone ?? draft.Phone, draft.Issue, draft.RequestId, true, null, 0, null, draft.StoreName, draft.AudioConsent, 0) { language = callLanguage }, lifetime.Token);
                // Any response without a GUID case id, or with a case id other than the one
                // already saved, is refused before anything is written.
                if (!SupportProtocol.IsGuid(response.caseId) || (draft.CaseId is not null && draft.CaseId != response.caseId)) throw new InvalidDataException("Original support case was not confirmed.");
                caseId = response.caseId;
                // The confirmed case id and state are saved before the ok and detailsAccepted
                // checks. A refused detail update therefore still keeps the case for the next
                // retry.
                draft = draft with { CaseId = caseId, State = response.state };
                RemoteProtectedFile.Write(DraftPath, draft);
                if (!response.ok || !response.detailsAccepted) throw new IOException("Original support details were not confirmed.");
                // Pending edits are promoted only after the server accepted the details. Until
                // then they stay pending, and a retry sends them again as a revise.
                draft = draft with { Name = draft.PendingName ?? draft.Name, Phone = draft.PendingPhone ?? draft.Phone, Language = SupportCallbackLanguage.Normalize(draft.PendingLanguage ?? draft.Language), PendingName = null, PendingPhone = null, PendingLanguage = null };
                RemoteProtectedFile.Write(DraftPath, draft);
                feedback.Text = response.state == "configuration_required"
                    ? "The support request was saved, but callbacks are not configured yet. No call has started."
                    : response.state == "queued"
                    ? "Your callback request is queued. Screen recording still requires your separate permission."
                    : response.state is "calling" or "call_in_progress"
                    ? "Support is calling you. Screen recording still requires your separate permission."
                    : response.state == "call_failed"
                    ? "The support case was saved, but the callback could not be completed."
                    : $"The support case was saved. Call status: {response.state}";
                // Active states start polling, configuration_required offers a retry of the same
                // case, and finished states offer a fresh request.
                if (response.state is "queued" or "calling" or "call_in_progress") _ = PollAsync();
                if (response.state == "configuration_required") ShowConfigurationRetry();
                if (response.state is "call_failed" or "call_complete" or "callback_expired") ShowNewRequest();
            } catch (Exception ex) {
                SupportClient.Event(caseId, "callback_request_unconfirmed", ex);
                feedback.Text = ex is SupportGatewayException { Code: "SUPPORT_LANGUAGE_UPDATE_REQUIRED" }
                    ? "English support calls require an updated support component. Your saved request is kept. Update the support component before retrying English."
                    : "The callback request could not be confirmed. Retry uses the same request, without creating another case.";
                // Re-enabled only on failure. After success the form stays locked, and the
                // follow-up buttons drive what happens next.
                send.IsEnabled = true;
            } finally { busy = false; }
        };
    }
    /// <summary>
    /// Runs after load when a draft has a case and no pending edits. It checks the case state
    /// instead of resending the request.
    /// </summary>
    private async Task OfferExistingCaseAsync() {
        try {
            var status = await SupportClient.SendAsync(new("case_status", caseId: caseId), lifetime.Token);
            if (status.ok && status.state is "call_complete" or "call_failed" or "callback_expired") {
                feedback.Text = "The previous support call is complete. You can explicitly start a new request.";
                ShowNewRequest();
            } else if (status.ok && status.state == "configuration_required") {
                feedback.Text = "Callbacks are not configured yet. No call has started.";
                ShowConfigurationRetry();
            } else {
                feedback.Text = $"Existing support case: {status.state}";
                // States outside the handled sets are only displayed. Sending stays disabled
                // either way.
                if (ActiveCall(status.state)) _ = PollAsync();
            }
        } catch (Exception ex) {
            SupportClient.Event(caseId, "callback_status_unavailable", ex);
            feedback.Text = "The existing support case could not be checked. No duplicate call will be requested.";
        }
    }
    /// <summary>
    /// Includes "dispatching", which the create handler does not use when deciding whether to start
    /// polling.
    /// </summary>
    private static bool ActiveCall(string? state) => state is "queued" or "dispatching" or "calling" or "call_in_progress";

    /// <summary>
    /// Offers a clean restart. The draft is moved aside to a uniquely named history file, so the
    /// replacement window finds no draft and begins with a new request id.
    /// </summary>
    private void ShowNewRequest() {
        if (resetShown) return;
        resetShown = true;
        var reset = new Button { Content = "Start a new support request", Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0) };
        content.Children.Add(reset);
        reset.Click += (_, _) => {
            if (busy) return;
            if (File.Exists(DraftPath)) File.Move(DraftPath, DraftPath + "." + Guid.NewGuid().ToString("N") + ".history");
            var replacement = new SupportWindow(false);
            // The replacement becomes the application's main window before this window closes.
            Application.Current.MainWindow = replacement;
            replacement.Show();
            Close();
        };
    }

    /// <summary>
    /// Asks the server to retry the existing case via case_retry. No new request or case is created
    /// from this button.
    /// </summary>
    private void ShowConfigurationRetry() {
        if (configurationRetryShown) return;
        configurationRetryShown = true;
        var retry = new Button { Content = "Retry this support request after setup", Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0) };
        content.Children.Add(retry);
        retry.Click += async (_, _) => {
            if (busy || caseId is null) return;
            busy = true; retry.IsEnabled = false;
            try {
                var response = await SupportClient.SendAsync(new("case_retry", caseId: caseId), lifetime.Token); if (!response.ok) throw new IOException();
                feedback.Text = response.state == "configuration_required" ? "Callbacks are still not configured. No call has started." : $"Existing support request: {response.state}";
                // Active and finished states return with the button still disabled. Only other
                // states re-enable it for another attempt.
                if (ActiveCall(response.state)) { _ = PollAsync(); return; }
                if (response.state is "call_complete" or "call_failed" or "callback_expired") { ShowNewRequest(); return; }
                retry.IsEnabled = true;
            } catch (Exception ex) { SupportClient.Event(caseId, "configuration_retry_unconfirmed", ex); feedback.Text = "The original request could not be checked. No new case was created."; retry.IsEnabled = true; }
            finally { busy = false; }
        };
    }

    private TextBox Field(string label) {
        content.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 10, 0, 4) });
        var input = new TextBox { MinHeight = 34, Padding = new Thickness(8) }; content.Children.Add(input); return input;
    }
    /// <summary>
    /// A single loop, guarded by pollRunning, runs for at most 20 minutes. Each round asks for a
    /// pending consent request and then, if a case is known, for its status. A failed round is
    /// logged and the loop continues, while cancelling the delay exits quietly through the outer
    /// catch.
    /// </summary>
    private async Task PollAsync() {
        if (pollRunning) return;
        pollRunning = true;
        try {
            var until = DateTimeOffset.UtcNow.AddMinutes(20);
            var missing = 0;
            while (!lifetime.IsCancellationRequested && DateTimeOffset.UtcNow < until && !consentShown) {
                try {
                    var response = await SupportClient.SendAsync(new("pending"), lifetime.Token);
                    // A consent request is taken only if no case is known yet or it names the same
                    // case. Its case id is then adopted for the recording.
                    if (response.ok && response.state is "consent_required" && (caseId is null || caseId == response.caseId)) { caseId = response.caseId; await ShowConsentAsync(); return; }
                    if (caseId is not null) {
                        var status = await SupportClient.SendAsync(new("case_status", caseId: caseId), lifetime.Token);
                        // Polling ends as soon as the case leaves the active states, after showing
                        // the state and the matching follow-up button.
                        if (status.ok && !ActiveCall(status.state)) {
                            feedback.Text = $"Support call status: {status.state}";
                            if (status.state is "call_complete" or "call_failed" or "callback_expired") ShowNewRequest();
                            if (status.state == "configuration_required") ShowConfigurationRetry();
                            return;
                        }
                    }
                    else if (++missing >= 3) { feedback.Text = "No recording request is currently pending. Nothing was recorded."; return; }
                } catch (Exception ex) { SupportClient.Event(caseId, "recording_request_check_failed", ex); }
                await Task.Delay(TimeSpan.FromSeconds(5), lifetime.Token);
            }
        } catch (OperationCanceledException) { }
        finally { pollRunning = false; }
    }
    /// <summary>
    /// Sets the executable allowed for capture and then adds the target picker, consent box and
    /// record, stop and decline buttons.
    /// </summary>
    private async Task ShowConsentAsync() {
        consentShown = true;
        try {
            var config = await SupportClient.SendAsync(new("capture_config"), lifetime.Token);
            // Any failure or a not-ok response clears the authorized executable, instead of
            // leaving an earlier value in place.
            WindowCapture.SetAuthorizedExecutable(config.ok ? config.captureExecutable : null);
        } catch (Exception ex) {
            WindowCapture.SetAuthorizedExecutable(null);
            SupportClient.Event(caseId, "capture_config_unavailable", ex);
        }
        feedback.Text = "Support requests a recording of up to 5 minutes in MP4 format. Only the selected OblaRo window is recorded while active. Payment, login, other apps and covered views are excluded. Stop at any time with Ctrl+Alt+F10 or the Stop recording button.";
        windows.ItemsSource = WindowCapture.Targets(); windows.SelectedIndex = 0;
        content.Children.Add(windows);
        var refresh = new Button { Content = "Refresh available OblaRo windows", Margin = new Thickness(0, 5, 0, 5), Padding = new Thickness(8) };
        refresh.Click += (_, _) => { windows.ItemsSource = WindowCapture.Targets(); windows.SelectedIndex = 0; };
        content.Children.Add(refresh);
        content.Children.Add(recordConsent);
        content.Children.Add(start); content.Children.Add(stop);
        var decline = new Button { Content = "Decline recording", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(8) };
        content.Children.Add(decline);
        decline.Click += async (_, _) => {
            if (busy) return;
            try {
                // Decline sends a consent message without the consented argument that RecordAsync
                // passes, using a throwaway capture id.
                await SupportClient.SendAsync(new("consent", caseId: caseId, captureId: Guid.NewGuid().ToString()), lifetime.Token);
                feedback.Text = "Recording declined. Your support call can continue.";
                start.IsEnabled = false; decline.IsEnabled = false;
            }
            catch (Exception ex) {
                SupportClient.Event(caseId, "decline_unconfirmed", ex);
                feedback.Text = "No recording was started.";
            }
        };
        stop.Click += (_, _) => recording?.Cancel();
        start.Click += async (_, _) => {
            // Recording starts only when a target is selected and the separate recording checkbox
            // is ticked.
            if (busy || windows.SelectedItem is not CaptureTarget target || recordConsent.IsChecked != true) {
                feedback.Text = "Select an available OblaRo window and authorize recording. Open the ordinary sales screen if no window is available.";
                return;
            }
            await RecordAsync(target);
        };
    }
    /// <summary>
    /// Obtains server authorization for a new capture id, records to
    /// Recordings/&lt;captureId&gt;.mp4, writes the sidecar and uploads. On failure it deletes
    /// incomplete video and keeps completed video for retry.
    /// </summary>
    private async Task RecordAsync(CaptureTarget target) {
        busy = true; start.IsEnabled = false;
        captureId = Guid.NewGuid().ToString();
        retainedVideo = null;
        RecordingStopKey? stopKey = null;
        var videoComplete = false;
        try {
            recording = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The stop hotkey cancels the same token as the stop button. It is disposed right
            // after capture and again in finally.
            stopKey = new(this, () => recording?.Cancel());
            var permission = await SupportClient.SendAsync(new("consent", caseId: caseId, consented: true, captureId: captureId), lifetime.Token);
            // The authorization must echo both this case and this capture id, so a reply meant for
            // another capture cannot start recording.
            if (!permission.ok || permission.state != "authorized" || permission.caseId != caseId || permission.captureId != captureId) throw new IOException("Recording not authorized.");
            var directory = Path.Combine(SupportClient.Root, "Recordings");
            Directory.CreateDirectory(directory);
            retainedVideo = Path.Combine(directory, captureId + ".mp4");
            // The server's limit is clamped to between 1 second and
            // SupportProtocol.MaxRecordingSeconds. For example, a maxSeconds of 0 becomes 1.
            // CancelAfter enforces the limit even if capture keeps running.
            recording.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(permission.maxSeconds, 1, SupportProtocol.MaxRecordingSeconds)));
            stop.Visibility = Visibility.Visible; Title = "● Recording · OblaRo Support";
            feedback.Text = "Recording. Return to OblaRo and reproduce the issue. Press Ctrl+Alt+F10 to stop from any screen.";
            // Capture runs on the thread pool. The elapsed-time callback marshals title updates
            // back through the Dispatcher.
            var frames = await Task.Run(() => WindowCapture.RecordAsync(
                target,
                retainedVideo,
                Math.Clamp(permission.maxSeconds, 1, SupportProtocol.MaxRecordingSeconds),
                recording.Token,
                elapsed => Dispatcher.BeginInvoke(new Action(() => Title = $"● Recording {elapsed}s / {Math.Clamp(permission.maxSeconds, 1, SupportProtocol.MaxRecordingSeconds)}s · OblaRo Support"))));
            stopKey.Dispose(); stopKey = null;
            Title = "OblaRo · Support"; stop.Visibility = Visibility.Collapsed;
            // An empty capture leaves no file behind and is reported as a failure.
            if (frames == 0) { File.Delete(retainedVideo); retainedVideo = null; throw new IOException("No safe OblaRo frames were available."); }
            // From here a failed upload keeps the video, because it is complete.
            videoComplete = true;
            // The sidecar has the same name as the video with a .json extension.
            // AddRecoveredRecordings uses this pairing to offer the video again in later windows.
            RemoteState.Write(Path.ChangeExtension(retainedVideo, ".json"), new SavedRecording(caseId!, captureId, permission.expiresAt));
            feedback.Text = "Recording saved. Sending it securely to support…";
            var upload = await SupportClient.SendAsync(new("upload", caseId: caseId, captureId: captureId, bytes: new FileInfo(retainedVideo).Length), lifetime.Token, retainedVideo);
            if (!upload.ok || upload.state != "uploaded" || upload.caseId != caseId) throw new IOException("Upload not confirmed.");
            DeleteDeliveredRecording();
            feedback.Text = "Recording delivered to the support case. You can close this window.";
            SupportClient.Event(caseId, "recording_uploaded", null);
        } catch (Exception ex) {
            // Deletes partial video on a best-effort basis. A completed video keeps retainedVideo
            // set, and that selects the retry message and button.
            if (!videoComplete && retainedVideo is not null) { try { File.Delete(retainedVideo); } catch { } retainedVideo = null; }
            SupportClient.Event(caseId, "recording_failed", ex);
            feedback.Text = retainedVideo is null
                ? "No recording was sent. You can continue using OblaRo."
                : "Recording remains saved on this computer because delivery was not confirmed. OblaRo can continue working.";
            if (retainedVideo is not null) AddRetryUpload();
            // The server is told "failed" or "upload_failed" on a best-effort basis. Errors here
            // are ignored, because the local outcome is already settled.
            try { if (captureId is not null) await SupportClient.SendAsync(new("event", caseId: caseId, captureId: captureId, state: retainedVideo is null ? "failed" : "upload_failed"), lifetime.Token); } catch { }
        } finally { busy = false; stopKey?.Dispose(); recording?.Dispose(); recording = null; stop.Visibility = Visibility.Collapsed; Title = "OblaRo · Support"; }
    }
    /// <summary>
    /// Removes both the video and its sidecar after a confirmed upload, so it is not offered again.
    /// </summary>
    private void DeleteDeliveredRecording() {
        if (retainedVideo is null) return;
        File.Delete(retainedVideo);
        File.Delete(Path.ChangeExtension(retainedVideo, ".json"));
        retainedVideo = null;
    }
    /// <summary>
    /// Swaps the sidecar's extension and returns the first existing file, with .mp4 checked before
    /// .avi.
    /// </summary>
    private static string? FindSavedVideo(string metadata) {
        foreach (var extension in new[] { ".mp4", ".avi" }) {
            var candidate = Path.ChangeExtension(metadata, extension);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
    /// <summary>
    /// Offers one delivery button for each of up to 100 sidecars. Entries are skipped if they are
    /// unreadable, have malformed ids, have a file name that differs from the capture id, are
    /// expired or have no video. A failure part-way logs and stops the scan.
    /// </summary>
    private void AddRecoveredRecordings() {
        try {
            var folder = Path.Combine(SupportClient.Root, "Recordings");
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder, "*.json").Take(100)) {
                var saved = RemoteState.Read<SavedRecording>(file);
                if (saved is null || !SupportProtocol.IsGuid(saved.CaseId) || !SupportProtocol.IsGuid(saved.CaptureId) ||
                    !string.Equals(Path.GetFileNameWithoutExtension(file), saved.CaptureId, StringComparison.Ordinal) ||
                    saved.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) continue;
                var video = FindSavedVideo(file);
                if (video is null) continue;
                var retry = new Button { Content = "Deliver saved support recording", Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0) };
                content.Children.Add(retry);
                retry.Click += (_, _) => {
                    if (busy) return;
                    caseId = saved.CaseId;
                    captureId = saved.CaptureId;
                    // The video is looked up again at click time, because it may have been removed
                    // since the window opened. The retry handler ignores clicks while this is
                    // null.
                    retainedVideo = FindSavedVideo(file);
                    retry.IsEnabled = false;
                    AddRetryUpload();
                    feedback.Text = "Saved recording recovered. Retry sends the original recording only.";
                };
            }
        } catch (Exception ex) { SupportClient.Event(null, "recording_recovery_read_failed", ex); }
    }
    /// <summary>
    /// Each call adds another button that uploads whatever caseId, captureId and retainedVideo hold
    /// at click time.
    /// </summary>
    private void AddRetryUpload() {
        var retry = new Button { Content = "Retry secure delivery", Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0) };
        content.Children.Add(retry);
        retry.Click += async (_, _) => {
            if (busy || retainedVideo is null) return; busy = true; retry.IsEnabled = false;
            try {
                var upload = await SupportClient.SendAsync(new("upload", caseId: caseId, captureId: captureId, bytes: new FileInfo(retainedVideo).Length), lifetime.Token, retainedVideo);
                if (!upload.ok || upload.state != "uploaded" || upload.caseId != caseId) throw new IOException();
                DeleteDeliveredRecording();
                feedback.Text = "Recording delivered to support.";
            }
            catch (Exception ex) { SupportClient.Event(caseId, "recording_retry_failed", ex); retry.IsEnabled = true; feedback.Text = "Delivery is still unconfirmed. The saved recording was preserved."; }
            finally { busy = false; }
        };
    }
}
