/*
 * Shows a modal form that creates a new loyalty member or edits an existing one, and returns the
 * saved profile. The constructor builds one Entry for each labelled field, and Submit reads those
 * fields back by label text. Submit then normalizes and validates a candidate and passes it to the
 * caller's save delegate with a 20-second timeout. Answer completes with the saved profile. It
 * completes with null when the form is closed without saving.
 */
using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class LoyaltyProfilePage : PosModalView
{
    /// <summary>
    /// Null means create mode. Otherwise phone, card, creation date and id come from this profile.
    /// </summary>
    private readonly LoyaltyProfile? before;
    private readonly Func<LoyaltyProfile, CancellationToken, Task<LoyaltyProfile>> save;
    /// <summary>
    /// Keyed by the exact label text passed to Field. Text() and the edit-mode lock checks look
    /// entries up by these strings, so renaming a label means changing every lookup too.
    /// </summary>
    private readonly Dictionary<string, Entry> fields = new();
    private readonly ContentView keyboard = new() { IsVisible = false };
    private readonly TaskCompletionSource<LoyaltyProfile?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Captured when the page is built, and used as the creation date for new members.
    /// </summary>
    private readonly DateTime created = DateTime.Today;
    private readonly Label feedback;
    private readonly PosButton accept;
    private Entry? keyboardTarget;
    /// <summary>
    /// Holds the validated candidate after a failed or unconfirmed save, so "Check save" resends
    /// the same record instead of re-reading the fields.
    /// </summary>
    private LoyaltyProfile? pending;
    /// <summary>
    /// True while the save delegate runs. It blocks a second Submit and the Close button.
    /// </summary>
    private bool busy;
    private bool closing;

    public Task<LoyaltyProfile?> Answer => answer.Task;

    public LoyaltyProfilePage(LoyaltyProfile? before,
        Func<LoyaltyProfile, CancellationToken, Task<LoyaltyProfile>> save)
    {
        this.before = before;
        this.save = save;
        var panel = new VerticalStackLayout { Padding = 23, Spacing = 11 };
        panel.Add(PosTheme.Text(before is null ? "Create Loyalty Member" : "Edit Loyalty Member", 27, "#FFFFFF", true));
        if (before is not null)
        {
            panel.Add(PosTheme.Text($"Member #{before.Id} · Telephone and card remain unchanged", 16, "#A8C8DE"));
        }
        var form = new Grid { ColumnSpacing = 13, RowSpacing = 8 };
        form.ColumnDefinitions.Add(new(GridLength.Star));
        form.ColumnDefinitions.Add(new(GridLength.Star));
        var row = 0;
        Field("Name", before?.Name ?? "", 40, can: true);
        // Telephone and card can be typed only when creating. In edit mode those entries are
        // disabled.
        Field("Telephone", before?.Phone ?? "", 10, can: before is null, numeric: true);
        Field("Loyalty card", before?.Card ?? "", 20, can: before is null);
        Field("Email", before?.Email ?? "", 100);
        Field("Street", before?.Street ?? "", 40);
        Field("City", before?.City ?? "", 20);
        Field("State", before?.State ?? "", 3);
        Field("ZIP", before?.Zip ?? "", 14);
        Field("Country", before?.Country ?? "", 20);
        Field("Birthday (MM/DD/YYYY)", before?.Birthday?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "", 10);
        panel.Add(form);
        feedback = PosTheme.Text("Telephone is required. Address, card, email and birthday are optional.", 15, "#A8C8DE");
        panel.Add(feedback);
        panel.Add(new PosButton("Keyboard", "slate", null, 17, () =>
        {
            keyboard.IsVisible = !keyboard.IsVisible;
            keyboardTarget?.Focus();
        }) { HeightRequest = 44 });
        panel.Add(keyboard);
        var actions = new Grid { ColumnSpacing = 10, HeightRequest = 57 };
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        accept = new PosButton("Save member", "green", null, 19, () => _ = Submit());
        actions.Add(accept);
        actions.Add(new PosButton("Close", "slate", null, 19,
            () => { if (!busy) _ = Finish(null); }), 1);
        panel.Add(actions);
        SetCard(panel, 780);
        // Places fields two per grid row, filling left then right. The third field (row 2) goes to
        // column 0, grid row 1, and the ten fields fill five rows.
        void Field(string label, string value, int length,
            bool can = true, bool numeric = false)
        {
            var index = row / 2;
            // A grid row definition is added only before each left-hand field.
            if (row % 2 == 0) form.RowDefinitions.Add(new(GridLength.Auto));
            var entry = new Entry
            {
                Text = value, MaxLength = length, IsEnabled = can, FontSize = 19,
                MinimumHeightRequest = 47, TextColor = Colors.White,
                BackgroundColor = PosTheme.C("#18374F"),
                Keyboard = numeric ? Keyboard.Telephone : Keyboard.Default
            };
            fields[label] = entry;
            entry.Focused += (_, _) =>
            {
                // Refocusing the same entry keeps the current keyboard. Otherwise a new on-screen
                // keyboard bound to this entry replaces the old one.
                if (ReferenceEquals(keyboardTarget, entry)) return;
                keyboardTarget = entry;
                keyboard.Content = new PosTextKeyboard(entry, numeric);
            };
            var stack = new VerticalStackLayout { Spacing = 2 };
            stack.Add(PosTheme.Text(label, 15, "#A8C8DE"));
            stack.Add(entry);
            form.Add(stack, row % 2, index);
            row++;
        }
    }

    private async Task Submit()
    {
        if (busy || closing)
            return;
        try
        {
            // After an unconfirmed save, pending is kept, so this block is skipped and the exact
            // earlier candidate is sent again.
            if (pending is null)
            {
                DateTime? birthday = null;
                // An empty birthday stays null. A filled one must match MM/dd/yyyy exactly, so
                // "3/5/1990" is rejected while "03/05/1990" parses.
                if (!string.IsNullOrWhiteSpace(Text("Birthday (MM/DD/YYYY)")))
                {
                    if (!DateTime.TryParseExact(Text("Birthday (MM/DD/YYYY)"), "MM/dd/yyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                        throw new ArgumentException("Enter a valid birthday as MM/DD/YYYY, or leave it empty.");
                    birthday = parsed.Date;
                }
                var candidate = LoyaltyProfiles.Normalize(new(before?.Id ?? 0,
                    Text("Name"), Text("Telephone"), Text("Loyalty card"),
                    Text("Street"), Text("City"), Text("State"), Text("ZIP"),
                    Text("Country"), Text("Email"), birthday, before?.CreatedOn ?? created));
                // Edit mode restores phone, card and creation date after normalization, so form
                // edits cannot change them.
                if (before is not null)
                    candidate = candidate with { Phone = before.Phone, Card = before.Card, CreatedOn = before.CreatedOn };
                LoyaltyProfiles.Validate(candidate, before);
                pending = candidate;
            }
            busy = true;
            accept.IsEnabled = false;
            // Fields stay disabled during the save. Only the known-error path below enables them
            // again.
            foreach (var entry in fields.Values) entry.IsEnabled = false;
            keyboard.IsVisible = false;
            feedback.Text = "Saving member…";
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var saved = await save(pending, timeout.Token);
            // Finish sets closing, so the finally block leaves the button alone after a successful
            // save.
            await Finish(saved);
        }
        catch (Exception exception) when (exception is ArgumentException or SaleConflictException
            or InvalidOperationException)
        {
            // Validation or conflict errors drop the candidate, so the next tap rebuilds it from
            // the edited fields.
            pending = null;
            feedback.Text = UserFacingMessages.Text(exception.Message);
            foreach (var entry in fields)
            {
                // Re-enables the fields, but in edit mode telephone and card stay locked.
                entry.Value.IsEnabled = before is null ||
                    entry.Key is not ("Telephone" or "Loyalty card");
            }
        }
        catch
        {
            // Any other failure, including the timeout, leaves pending and the disabled fields
            // unchanged. The outcome is unknown, so the same record must be resent.
            feedback.Text = "Save not confirmed. Use Check save with the same details, or find this member before creating another record.";
        }
        finally
        {
            busy = false;
            if (!closing)
            {
                accept.IsEnabled = true;
                // The caption shows whether the next tap will resend the kept candidate or build a
                // new one.
                accept.Caption = pending is null ? "Save member" : "Check save";
            }
        }
    }

    /// <summary>
    /// Focus is deferred through the dispatcher until after opening, and skipped if the form has
    /// already closed.
    /// </summary>
    protected override void OnOpened() => Dispatcher.Dispatch(() =>
    {
        if (!closing) fields["Name"].Focus();
    });

    private async Task Finish(LoyaltyProfile? value)
    {
        if (closing) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        // A close that did not come through Finish completes the answer with null, meaning nothing
        // was saved.
        if (!closing) answer.TrySetResult(null);
        closing = true;
    }

    private string Text(string key) => fields[key].Text ?? "";
}
