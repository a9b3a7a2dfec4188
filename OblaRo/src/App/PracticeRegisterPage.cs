/*
 * Lists the practice registers for one station and cashier and lets the user view a saved summary
 * or close an open register. Load, ViewSummary and CloseRegister each set busy, read from or write
 * to the store on the thread pool, and clear busy in finally. EnableActions recomputes which
 * buttons and the list are usable from busy, pending and the selected row. A close counts cash in
 * CashTallyPage and confirms it in ConfirmRegisterClosePage. It then builds a
 * CloseRegisterCommand, which is kept in pending until the store accepts it, so a failed save can
 * be retried unchanged.
 */
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

internal sealed class PracticeRegisterPage : PosModalView
{
    private readonly IPracticeRegisterStore store;
    private readonly int station;
    private readonly int cashier;
    private readonly Label feedback;
    private readonly CollectionView list;
    private readonly PosButton summary;
    private readonly PosButton closeRegister;
    private readonly PosButton close;
    /// <summary>
    /// busy blocks overlapping operations. closed is set once the view closes, so async work that
    /// finishes later stops touching the page.
    /// </summary>
    private bool busy, closed;
    /// <summary>
    /// Set only after the user confirms a close. It is cleared when the store accepts it or rejects
    /// it with a conflict or validation error.
    /// </summary>
    private CloseRegisterCommand? pending;

    public PracticeRegisterPage(IPracticeRegisterStore store, int station, int cashier)
    {
        this.store = store;
        this.station = station;
        this.cashier = cashier;
        var grid = new Grid { Padding = 24, RowSpacing = 14 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Add(PosTheme.Text("Practice register", 27, "#FFFFFF"));
        feedback = PosTheme.Text("Starting cash, completed sales and cash outs for this cashier.", 17,
            "#A8C8DE", false);
        grid.Add(feedback, 0, 1);
        list = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemTemplate = new DataTemplate(() =>
            {
                var row = new VerticalStackLayout
                {
                    Spacing = 7,
                    Padding = 15,
                    BackgroundColor = PosTheme.C("#14354E")
                };
                var title = PosTheme.Text("", 22, "#FFFFFF");
                title.SetBinding(Label.TextProperty, nameof(Row.Title));
                row.Add(title);
                var detail = PosTheme.Text("", 14, "#A8C8DE", false);
                detail.SetBinding(Label.TextProperty, nameof(Row.Detail));
                row.Add(detail);
                // The Selected state gives the chosen row a lighter background than the Normal
                // state.
                var group = new VisualStateGroup { Name = "CommonStates" };
                foreach ((string state, string color) in new[] { ("Normal", "#14354E"), ("Selected", "#24587C") })
                    group.States.Add(new VisualState
                    {
                        Name = state,
                        Setters = { new Setter { Property = VisualElement.BackgroundColorProperty,
                            Value = PosTheme.C(color) } }
                    });
                VisualStateManager.SetVisualStateGroups(row, new VisualStateGroupList { group });
                return row;
            })
        };
        list.SelectionChanged += (_, _) => EnableActions();
        grid.Add(list, 0, 2);
        var actions = new Grid { ColumnSpacing = 9 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        summary = new PosButton("View summary", "blue", "receipt", 18, () => ViewSummary()) { HeightRequest = 60 };
        closeRegister = new PosButton("Close register", "green", clicked: () => CloseRegister()) { HeightRequest = 60 };
        // Back does nothing while an operation is running, so the page is not dismissed mid-save.
        close = new PosButton("Back", "red", clicked: () => { if (!busy) _ = DismissAsync(); }) { HeightRequest = 60 };
        actions.Add(summary);
        actions.Add(closeRegister, 1);
        actions.Add(close, 2);
        grid.Add(actions, 0, 3);
        SetCard(grid, 1050, 750);
        // No row is selected yet, so summary and close start disabled until Load selects one.
        EnableActions();
    }

    protected override void OnOpened() => _ = Load();
    protected override void OnClosed() => closed = true;

    private void EnableActions()
    {
        summary.IsEnabled = !busy && list.SelectedItem is Row;
        // A pending close can always be retried; otherwise only an open register can be closed.
        closeRegister.IsEnabled = !busy && (pending != null ||
            list.SelectedItem is Row { Register.ClosedAt: null });
        close.IsEnabled = !busy;
        // The list is locked while a close is pending, so a retry cannot switch to another
        // register.
        list.IsEnabled = !busy && pending == null;
        summary.Opacity = summary.IsEnabled ? 1 : 0.45;
        closeRegister.Opacity = closeRegister.IsEnabled ? 1 : 0.45;
    }

    private async Task Load()
    {
        // On an early return here the finally block does not run, because it belongs to the try
        // below.
        if (busy || closed) return;
        busy = true; EnableActions();
        try
        {
            var registers = await Task.Run(() => store.ListRegisters(station, cashier));
            // The view may have closed while the store was being read. The finally block still
            // resets busy.
            if (closed) return;
            var rows = registers.Select(x => new Row(x)).ToArray();
            list.ItemsSource = rows;
            // Selects the first register, or null when the list is empty, which leaves summary and
            // close disabled.
            list.SelectedItem = rows.FirstOrDefault();
            feedback.Text = rows.Length == 0
                ? "Use Starting Cash Amount to open a practice register. Earlier unscoped records stay in Daily report."
                : "Choose a register to view its saved totals. An open session continues across midnight and restarts.";
        }
        catch (Exception)
        {
            feedback.Text = "The local register list could not be read. No data was changed.";
        }
        finally { busy = false; EnableActions(); }
    }

    private async Task ViewSummary()
    {
        if (busy || closed || list.SelectedItem is not Row row) return;
        busy = true; EnableActions();
        try
        {
            var report = await Task.Run(() => store.ReadRegister(row.Register.Id));
            await ShowChildDialogAsync(new PosTextReportPage("Register summary",
                PracticeRegisterRules.Format(report),
                null, "Print receipt", false, closeCaption: "Close"));
        }
        catch (Exception)
        {
            feedback.Text = "The saved register could not be reconciled. No data was changed.";
        }
        finally { busy = false; EnableActions(); }
    }

    private async Task CloseRegister()
    {
        // A pending command is retried as the same close; otherwise an open register is counted first.
        if (busy || closed) return;
        // Without a pending command, a Row whose register has no ClosedAt must be selected.
        if (pending == null && list.SelectedItem is not Row { Register.ClosedAt: null }) return;
        busy = true; EnableActions();
        bool saved = false;
        try
        {
            if (pending == null)
            {
                // The check above ensures SelectedItem is a Row here.
                var selected = (Row)list.SelectedItem;
                var report = await Task.Run(() => store.ReadRegister(selected.Register.Id));
                var tally = new CashTallyPage(null);
                await ShowChildDialogAsync(tally);
                var counts = await tally.Answer;
                // A null count means the tally was cancelled. Returning leaves pending null, and
                // finally re-enables the buttons.
                if (counts == null) return;
                decimal counted = CashTally.Total(counts);
                var review = new ConfirmRegisterClosePage(report, counted);
                await ShowChildDialogAsync(review);
                if (!await review.Answer) return;
                // The new Guid and the revision read above are stored in the command, so a retry
                // sends the same values.
                pending = new CloseRegisterCommand(Guid.NewGuid(), report.Register.Id,
                    report.Register.Revision, counted);
            }
            // The lambda uses a local copy because pending is cleared later.
            var command = pending;
            var closedReport = await Task.Run(() => store.CloseRegister(command));
            // pending is cleared only after the store returns, so any exception keeps it for a
            // retry.
            pending = null;
            saved = true;
            await ShowChildDialogAsync(new PosTextReportPage("Saved register close",
                PracticeRegisterRules.Format(closedReport),
                null, "Print receipt", false, closeCaption: "Close"));
        }
        catch (Exception exception) when (exception is SaleConflictException
            or InvalidOperationException or ArgumentException)
        {
            // Conflicts and validation errors drop the pending command, so the next press starts a
            // fresh count.
            pending = null;
            feedback.Text = UserFacingMessages.Text(exception.Message);
        }
        catch (Exception) { feedback.Text = "The close could not be confirmed. Press Close register again to retry the same close. Saved receipts are preserved."; }
        finally
        {
            // busy is reset before Load because Load returns at once while busy is true.
            busy = false; EnableActions();
            // After a successful save, the list is reloaded so the closed register shows as
            // Closed.
            if (saved && !closed) await Load();
        }
    }

    /// <summary>
    /// Wraps a register for binding; Title and Detail supply the two labels of each list row.
    /// </summary>
    private sealed record Row(PracticeRegister Register)
    {
        /// <summary>
        /// Local opening time as month/day/year with a 12-hour clock, followed by Open or Closed
        /// depending on ClosedAt.
        /// </summary>
        public string Title => Register.OpenedAt.ToLocalTime().ToString(
                    "MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture) +
                (Register.ClosedAt == null ? " · Open" : " · Closed");
        /// <summary>
        /// Opening cash of 150 gives "Starting cash $150.00 · " followed by the register reference.
        /// </summary>
        public string Detail => "Starting cash $" + Register.OpeningCash.ToString("0.00",
                    System.Globalization.CultureInfo.InvariantCulture) +
                " · " + Register.Reference;
    }
}
