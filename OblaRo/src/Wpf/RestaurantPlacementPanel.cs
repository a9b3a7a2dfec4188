/*
 * Lets the user pick an existing catalog record and place it somewhere: moving an item, showing it
 * in a department, linking a modifier class or adding a modifier item. The injected reader loads
 * choices, the preparer builds a change to review, and the save delegate commits it. Confirm is
 * clicked twice: once to prepare and show a summary, once to save. The busy, saveStarted,
 * prepared, closed and binding flags are shared by every handler, and Enable recomputes all
 * control states from them after each change. Callers run InitializeAsync after construction, and
 * Answer completes when the panel finishes.
 */
using OblaRo.Core;
using OblaRo.Sync;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Wpf;

internal sealed class RestaurantPlacementPanel : UserControl, IDisposable
{
  private readonly RestaurantPlacementReader read; private readonly RestaurantPlacementPreparer prepare; private readonly Func<RestaurantCatalogPlacement, CancellationToken, Task<RestaurantCatalogPlacementSave>> save;
  private readonly CancellationToken session;
  private readonly ComboBox department = new() { MinHeight = 44, FontSize = 16 }, section = new() { MinHeight = 44, FontSize = 16 }, mode = new() { MinHeight = 44, FontSize = 16 };
  private readonly TextBox query = new() { MaxLength = 60, MinHeight = 44, FontSize = 16 };
  private readonly ListBox choices = new() { MinHeight = 140, BorderThickness = new Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
  private readonly TextBlock status = Ui.Text("Choose an existing BackOffice record.", 14, false, "Ink"), review = Ui.Text("", 16, true, "Ink");
  /// <summary>
  /// Cancelled by Finish; every read token is linked to it, so closing the panel stops pending
  /// reads.
  /// </summary>
  private readonly CancellationTokenSource reads = new();
  /// <summary>
  /// Continuations run asynchronously, so code awaiting Answer does not run inline inside Finish
  /// before CloseRequested is raised.
  /// </summary>
  private readonly TaskCompletionSource<RestaurantCatalogPlacementSave?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private readonly Button find, confirm, back, close;
  private readonly int parentItem, modifierClass;
  private RestaurantCatalogAction action; private RestaurantCatalogPlacement? prepared; private RestaurantCatalogPlacementSave? result;
  /// <summary>
  /// binding is true while code sets ItemsSource or SelectedItem, so the selection handlers ignore
  /// those programmatic changes; closed is set once, by Finish.
  /// </summary>
  private bool busy, closed, binding;
  /// <summary>
  /// Once set it is never cleared, which keeps the panel in its post-save state even when the save
  /// fails.
  /// </summary>
  private bool saveStarted;

  public Task<RestaurantCatalogPlacementSave?> Answer => answer.Task;
  public event Action? CloseRequested;
  public event Action<RestaurantCatalogPlacement, RestaurantCatalogPlacementSave>? Saved;

  public RestaurantPlacementPanel(RestaurantCatalogAction action, int department, int section, int parentItem, int modifierClass, RestaurantPlacementReader read, RestaurantPlacementPreparer prepare, Func<RestaurantCatalogPlacement, CancellationToken, Task<RestaurantCatalogPlacementSave>> save, CancellationToken session)
  {
    this.action = action; this.parentItem = parentItem; this.modifierClass = modifierClass; this.read = read; this.prepare = prepare; this.save = save; this.session = session;
    RestaurantPalette.Apply(this);
    // Rows: 0 title, 1 note, 2 mode picker or target pickers, 3 search, 4 result list (takes the
    // spare height), 5 status and review, 6 buttons.
    PosGrid root = Ui.Grid("Auto,Auto,Auto,Auto,*,Auto,Auto", "*", 0, 8); root.Margin = new Thickness(12);
    Ui.Put(root, Ui.Text(action == RestaurantCatalogAction.MoveItem ? "Move existing item" : parentItem > 0 ? "Existing modifiers" : "Existing restaurant records", 22, true, "Ink"), 0, 0);
    Ui.Put(root, Ui.Text("Select existing records only. The open check will not change.", 13, false, "Muted"), 1, 0);
    PosGrid selection = Ui.Grid("Auto", "*,*", rowGap: -1);
    StackPanel departmentField = Field("Target menu / DPTO", this.department), sectionField = Field("Target section", this.section);
    Ui.Put(selection, departmentField, 0, 0); Ui.Put(selection, sectionField, 0, 1);
    // The department and section pickers appear only for MoveItem; other actions search without a
    // target.
    departmentField.Visibility = action is RestaurantCatalogAction.MoveItem ? Visibility.Visible : Visibility.Collapsed;
    sectionField.Visibility = action == RestaurantCatalogAction.MoveItem ? Visibility.Visible : Visibility.Collapsed;
    // A parent item switches to modifier mode, where the mode picker replaces the target pickers.
    // The second option exists only when a modifier class is known, so index 1 is chosen only
    // then.
    if (parentItem > 0)
    {
      mode.Items.Add(new ModeChoice(RestaurantCatalogAction.LinkModifierClass, "Add existing modifier class"));
      if (modifierClass > 0) mode.Items.Add(new ModeChoice(RestaurantCatalogAction.AddModifierItem, "Add existing item to this class"));
      // This runs before mode.SelectionChanged is subscribed, so setting the initial index starts
      // no search.
      mode.DisplayMemberPath = nameof(ModeChoice.Name); mode.SelectedIndex = action == RestaurantCatalogAction.AddModifierItem && modifierClass > 0 ? 1 : 0; MainWindow.PaintEditor(mode);
      Ui.Put(root, mode, 2, 0);
    }
    else Ui.Put(root, selection, 2, 0);
    PosGrid searchRow = Ui.Grid("Auto", "*,Auto", rowGap: -1);
    query.SetResourceReference(Control.BackgroundProperty, "PanelTop"); query.SetResourceReference(Control.ForegroundProperty, "Ink"); query.SetResourceReference(Control.BorderBrushProperty, "Edge");
    find = Ui.Button("Search", () => _ = FindAsync(), "blue", size: 16); find.MinHeight = 44;
    Ui.Put(searchRow, query, 0, 0); Ui.Put(searchRow, find, 0, 1);
    Ui.Put(root, searchRow, 3, 0);
    choices.SetResourceReference(Control.BackgroundProperty, "Panel"); choices.SetResourceReference(Control.ForegroundProperty, "Ink"); choices.ItemTemplate = ChoiceTemplate();
    Ui.Put(root, choices, 4, 0);
    StackPanel feedback = new(); feedback.Children.Add(status); review.Margin = new Thickness(0, 8, 0, 0); feedback.Children.Add(review);
    Ui.Put(root, feedback, 5, 0);
    PosGrid actions = Ui.Grid("52", "*,*,*", rowGap: -1);
    close = Ui.Button("Cancel", Finish, "slate", size: 16); back = Ui.Button("Change selection", ResetReview, "slate", size: 16); back.Visibility = Visibility.Collapsed;
    confirm = Ui.Button("Review change", () => _ = ConfirmAsync(), "blue", size: 16);
    foreach (Button current in new[] { close, back, confirm }) { current.Margin = new Thickness(0); current.MinHeight = 52; }
    Ui.Put(actions, close, 0, 0); Ui.Put(actions, back, 0, 1); Ui.Put(actions, confirm, 0, 2); Ui.Put(root, actions, 6, 0);
    Content = root; MinHeight = 480; MaxHeight = 700;
    this.department.DisplayMemberPath = this.section.DisplayMemberPath = nameof(RestaurantCatalogChoice.Name); MainWindow.PaintEditor(this.department); MainWindow.PaintEditor(this.section);
    AutomationProperties.SetName(query, "Search existing BackOffice records"); AutomationProperties.SetName(choices, "Existing records; choose one to review"); AutomationProperties.SetName(this.department, "Target menu or department"); AutomationProperties.SetName(this.section, "Target section");
    choices.SelectionChanged += (_, _) => Enable();
    // A new department drops any prepared review and reloads its sections with "No section"
    // selected, then searches again.
    this.department.SelectionChanged += (_, _) => { if (!binding && !closed) { ResetReview(); _ = LoadSectionsAndFindAsync(0); } };
    this.section.SelectionChanged += (_, _) => { if (!binding && !closed) ResetReview(); };
    // Switching mode replaces the action used by all later reads, preparation and checks.
    mode.SelectionChanged += (_, _) => { if (!binding && mode.SelectedItem is ModeChoice selected) { this.action = selected.Action; ResetReview(); _ = FindAsync(); } };
    query.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter && !e.IsRepeat) { e.Handled = true; _ = FindAsync(); } };
    PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Finish(); } };
    // The requested department and section ids wait in Tag until InitializeAsync has loaded the
    // lists to select them from.
    binding = true; this.department.Tag = department; this.section.Tag = section; binding = false; Enable();
  }

  private static StackPanel Field(string caption, Control control) => new() { Children = { Ui.Text(caption, 12, false, "Muted"), control } };
  private static DataTemplate ChoiceTemplate()
  {
    FrameworkElementFactory border = new(typeof(StackPanel)); border.SetValue(MarginProperty, new Thickness(10, 8, 10, 8));
    FrameworkElementFactory name = new(typeof(TextBlock)); name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(RestaurantCatalogChoice.Name))); name.SetValue(TextBlock.FontSizeProperty, 17d); name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
    FrameworkElementFactory id = new(typeof(TextBlock)); id.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(RestaurantCatalogChoice.Id)) { StringFormat = "ID {0}" }); id.SetValue(TextBlock.FontSizeProperty, 12d);
    border.AppendChild(name); border.AppendChild(id); return new DataTemplate { VisualTree = border };
  }
  /// <summary>
  /// 0 when nothing is selected; FindAsync and Enable treat 0 as no target menu.
  /// </summary>
  private int Department => department.SelectedItem is RestaurantCatalogChoice choice ? choice.Id : 0;
  /// <summary>
  /// 0 both when nothing is selected and for the synthetic "No section" entry.
  /// </summary>
  private int Section => section.SelectedItem is RestaurantCatalogChoice choice ? choice.Id : 0;
  /// <summary>
  /// Each read gets its own source, cancelled by the panel's reads source, the session or a 15
  /// second timeout; callers dispose it with using.
  /// </summary>
  private CancellationTokenSource ReadToken() { CancellationTokenSource token = CancellationTokenSource.CreateLinkedTokenSource(reads.Token, session); token.CancelAfter(TimeSpan.FromSeconds(15)); return token; }

  /// <summary>
  /// Non-move actions go straight to a search. Moves first load the departments, select the one
  /// stored in Tag, then load its sections.
  /// </summary>
  public async Task InitializeAsync()
  {
    if (closed) return;
    if (action is not (RestaurantCatalogAction.MoveItem)) { await FindAsync(); return; }
    busy = true; Enable(); status.Text = "Loading existing menus…";
    try
    {
      using CancellationTokenSource token = ReadToken(); IReadOnlyList<RestaurantCatalogChoice> departments = await read(RestaurantCatalogAction.ShowDepartment, "", 0, 0, 0, 0, token.Token);
      if (closed) return;
      // binding keeps the department handler from firing here, since that would reload sections
      // with 0 and lose the requested section. With no matching id, nothing is selected and
      // Department stays 0.
      binding = true; department.ItemsSource = departments; department.SelectedItem = departments.FirstOrDefault(x => x.Id == (department.Tag as int?));
    }
    catch (OperationCanceledException) { if (!closed) status.Text = "Menu loading stopped. Search again to retry."; }
    catch (Exception) { if (!closed) status.Text = "Menus could not be loaded. Close and try again."; }
    finally { binding = false; busy = false; if (!closed) Enable(); }
    // Runs after busy is cleared in finally, because LoadSectionsAndFindAsync returns immediately
    // while busy.
    if (!closed) await LoadSectionsAndFindAsync((section.Tag as int?) ?? 0);
  }

  /// <summary>
  /// selected is the section id to reselect after loading; if it is absent, the "No section" entry
  /// is chosen.
  /// </summary>
  private async Task LoadSectionsAndFindAsync(int selected)
  {
    if (closed || busy) return;
    if (action == RestaurantCatalogAction.MoveItem)
    {
      busy = true; Enable(); try { using CancellationTokenSource token = ReadToken();
        // With no department chosen, no read is made and the list holds only "No section".
        IReadOnlyList<RestaurantCatalogChoice> sections = Department > 0 ? await read(RestaurantCatalogAction.MoveItem, "", Department, 0, 0, 0, token.Token) : Array.Empty<RestaurantCatalogChoice>();
        // The prepended entry with id 0 guarantees that the First fallback always finds an
        // element.
        if (closed) return; binding = true; section.ItemsSource = new RestaurantCatalogChoice[] { new(0, "No section", 0, 0, false) }.Concat(sections).ToArray(); section.SelectedItem = section.Items.Cast<RestaurantCatalogChoice>().FirstOrDefault(x => x.Id == selected) ?? section.Items.Cast<RestaurantCatalogChoice>().First(x => x.Id == 0);
      } catch (OperationCanceledException) { if (!closed) status.Text = "Section loading stopped. Search again to retry."; }
      catch (Exception) { if (!closed) status.Text = "Sections could not be loaded. Choose the menu again."; }
      finally { binding = false; busy = false; if (!closed) Enable(); }
    }
    // Also reached for non-move actions and after a failed section load, so a search is still
    // attempted.
    if (!closed) await FindAsync();
  }

  private async Task FindAsync()
  {
    // Searching is refused while a prepared review exists; "Change selection" must clear it first.
    if (closed || busy || saveStarted || prepared is not null) return;
    if (action is RestaurantCatalogAction.MoveItem && Department <= 0) { status.Text = "Choose the target menu first."; return; }
    busy = true; Enable(); status.Text = "Searching existing BackOffice records…"; choices.ItemsSource = null;
    // The list is emptied before reading, so a failed search leaves no stale results. With 100 or
    // more results, a hint to refine the search is appended to the count.
    try { using CancellationTokenSource token = ReadToken(); IReadOnlyList<RestaurantCatalogChoice> found = await read(action, query.Text.Trim(), Department, Section, parentItem, modifierClass, token.Token); if (closed) return; choices.ItemsSource = found; status.Text = found.Count == 0 ? "No matches. Try another search." : $"{found.Count} records. Select one, then review the change."; if (found.Count >= 100) status.Text += " Refine the search to find more."; }
    catch (OperationCanceledException) { if (!closed) status.Text = "Search stopped. You can retry or close."; }
    catch (Exception) { if (!closed) status.Text = "Records could not be loaded. You can retry or close."; }
    finally { busy = false; if (!closed) Enable(); }
  }

  private async Task ConfirmAsync()
  {
    if (closed || busy || saveStarted || choices.SelectedItem is not RestaurantCatalogChoice chosen) return;
    // These checks apply only before preparation. Show and move are refused for a record already
    // marked visible.
    if (prepared is null && action is RestaurantCatalogAction.ShowDepartment or RestaurantCatalogAction.MoveItem && chosen.Visible) { status.Text = "Already shown in this menu."; return; }
    // Moving to the same place is rejected: a record in department 5 with section 0, moved to
    // department 5 with "No section", stops here.
    if (prepared is null && action == RestaurantCatalogAction.MoveItem && chosen.DepartmentId == Department && chosen.SectionId == Section) { status.Text = "Already in the chosen menu / section."; return; }
    busy = true; Enable();
    try
    {
      // prepared is set only when preparation succeeds and the panel is still open; the next click
      // then takes the save branch.
      if (prepared is null) { using CancellationTokenSource token = ReadToken(); RestaurantCatalogPlacement candidate = await prepare(action, chosen.Id, Department, Section, parentItem, modifierClass, token.Token); if (closed) return; prepared = candidate; review.Text = candidate.Summary; status.Text = "Review the current location and destination before confirming."; }
      else
      {
        // saveStarted is set before awaiting, so a timeout or error is reported as an unconfirmed
        // save, with no offer to retry.
        saveStarted = true; status.Text = "Saving the confirmed catalog change…";
        using CancellationTokenSource token = CancellationTokenSource.CreateLinkedTokenSource(session);
        token.CancelAfter(TimeSpan.FromSeconds(20));
        // Saved fires before the closed check, so listeners still learn of a save that finishes
        // after the panel was closed.
        RestaurantCatalogPlacementSave confirmed = await save(prepared, token.Token); result = confirmed; Saved?.Invoke(prepared, confirmed); if (closed) return;
        // The three messages distinguish a completed save, a save queued locally for
        // synchronization, and neither.
        status.Text = confirmed.Completed ? "Catalog change confirmed. The open check was not changed." : confirmed.Queued ? "Saved locally · Synchronization pending. The open check was not changed." : "The catalog result is not confirmed. Review synchronization before trying again.";
        review.Text = confirmed.Summary;
      }
    }
    catch (OperationCanceledException) { if (!closed) status.Text = saveStarted ? "Save confirmation is pending. Review synchronization before trying again." : "Review stopped. You can retry or close."; }
    catch (Exception) { if (!closed) status.Text = saveStarted ? "Save confirmation is unavailable. Review synchronization before trying again." : "The record changed or could not be read. Search again before confirming."; }
    finally { busy = false; if (!closed) Enable(); }
  }

  /// <summary>
  /// Ignored while an operation runs or once saving has begun, since the prepared change may
  /// already be in use.
  /// </summary>
  private void ResetReview() { if (busy || saveStarted) return; prepared = null; review.Text = ""; Enable(); }
  /// <summary>
  /// Inputs are editable only when idle and nothing is prepared. Confirm also needs a selected
  /// record, and for moves a target menu. Close stays enabled throughout, so the user can always
  /// leave.
  /// </summary>
  private void Enable() { bool editable = !busy && !saveStarted && prepared is null; department.IsEnabled = section.IsEnabled = mode.IsEnabled = choices.IsEnabled = query.IsEnabled = find.IsEnabled = editable; confirm.IsEnabled = !busy && !saveStarted && choices.SelectedItem is RestaurantCatalogChoice && (action is not (RestaurantCatalogAction.MoveItem) || Department > 0); confirm.Content = prepared is null ? "Review change" : "Confirm change"; confirm.Visibility = saveStarted ? Visibility.Collapsed : Visibility.Visible; back.Visibility = prepared is not null && !saveStarted ? Visibility.Visible : Visibility.Collapsed; back.IsEnabled = !busy; close.Content = saveStarted ? "Close" : "Cancel"; close.IsEnabled = true; Ui.SetWorking(confirm, busy); Ui.SetWorking(find, busy && prepared is null); }
  /// <summary>
  /// Idempotent. Answer receives the latest save result, or null if nothing was saved before
  /// closing.
  /// </summary>
  private void Finish() { if (closed) return; closed = true; reads.Cancel(); answer.TrySetResult(result); CloseRequested?.Invoke(); }
  /// <summary>
  /// Finish runs first so pending reads are cancelled before their source is disposed.
  /// </summary>
  public void Dispose() { Finish(); reads.Dispose(); }
  /// <summary>
  /// Pairs an action with the label the mode picker shows through DisplayMemberPath.
  /// </summary>
  private sealed record ModeChoice(RestaurantCatalogAction Action, string Name);
}

/// <summary>Reads the catalog choices a placement can pick from (departments, sections, items…).</summary>
internal delegate Task<IReadOnlyList<RestaurantCatalogChoice>> RestaurantPlacementReader(RestaurantCatalogAction action,
    string query, int department, int section, int parentItem, int modifierClass, CancellationToken cancellation);

/// <summary>Prepares the placement change for the chosen record, for review before it is saved.</summary>
internal delegate Task<RestaurantCatalogPlacement> RestaurantPlacementPreparer(RestaurantCatalogAction action,
    int id, int department, int section, int parentItem, int modifierClass, CancellationToken cancellation);
