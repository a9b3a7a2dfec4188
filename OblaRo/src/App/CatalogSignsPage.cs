/*
 * Keeps a station's saved catalog sign designs, lets the user set how many copies of each to
 * print, and renders the chosen copies as an HTML preview. Every change builds a full new sign
 * list and hands it to the save delegate through Persist, which adopts the returned book and
 * repaints. The action handlers share the busy and closing flags. Each handler returns early while
 * another runs or after the page has closed, holds busy until its dialogs finish, and shows any
 * exception in the status label.
 */
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CatalogSignsPage : PosModalView
{
  private readonly FirebirdSaleGateway gateway;
  /// <summary>
  /// Receives the current book and the complete replacement sign list, and the book it returns
  /// becomes the page's state; the page itself writes nothing.
  /// </summary>
  private readonly Func<CatalogSignBook, IReadOnlyList<CatalogSign>, Task<CatalogSignBook>> save;
  private readonly BarcodeRules rules;
  private readonly string imageDirectory;
  /// <summary>
  /// When present, the More menu offers to load this catalog item as a new sign.
  /// </summary>
  private readonly int? itemId;
  private CatalogSignBook book;
  private readonly CollectionView list;
  private readonly Picker layout;
  private readonly Picker theme;
  private readonly Label status;
  /// <summary>
  /// Working copy shown in the list; it is always replaced as a whole, never edited in place.
  /// </summary>
  private List<CatalogSign> signs;
  /// <summary>
  /// Busy blocks overlapping actions; closing is set by OnClosed so work that finishes late does
  /// not open new dialogs.
  /// </summary>
  private bool busy, closing;

  public CatalogSignsPage(FirebirdSaleGateway gateway, CatalogSignBook book, BarcodeRules rules, string imageDirectory, Func<CatalogSignBook, IReadOnlyList<CatalogSign>, Task<CatalogSignBook>> save, int? itemId = null)
  {
    this.gateway = gateway;
    this.book = book;
    this.rules = rules;
    this.imageDirectory = imageDirectory;
    this.save = save;
    this.itemId = itemId;
    // Copy counts start at zero on every opening, e.g. a sign saved with 3 copies shows "0
    // copies"; the book keeps its values until the next save.
    signs = book.Signs.Select(x => x with { Copies = 0 }).ToList();
    var content = new Grid { Padding = 24, RowSpacing = 12 };
    content.RowDefinitions.Add(new(GridLength.Auto));
    content.RowDefinitions.Add(new(GridLength.Auto));
    content.RowDefinitions.Add(new(GridLength.Star));
    content.RowDefinitions.Add(new(GridLength.Auto));
    content.RowDefinitions.Add(new(GridLength.Auto));
    content.Add(PosTheme.Text("Make signs", 28, bold: true));
    var modes = new Grid { ColumnSpacing = 10 };
    modes.ColumnDefinitions.Add(new(GridLength.Star));
    modes.ColumnDefinitions.Add(new(GridLength.Star));
    // Preview casts SelectedIndex straight to CatalogSignLayout, so the order of these items must
    // match that enum.
    layout = new Picker
    {
      Title = "Signs per sheet",
      ItemsSource = new[] { "1 per sheet", "2 per sheet", "4 per sheet" },
      SelectedIndex = 0,
      TextColor = Colors.White,
      BackgroundColor = PosTheme.C("#163149"),
      FontSize = 19
    };
    // Preview likewise casts this index to CatalogSignTheme, so the item order is tied to that
    // enum.
    theme = new Picker
    {
      Title = "Sign title / Color",
      ItemsSource = new[] { "ON SALE", "GROCERY — ORANGE", "FISH — BLUE", "PRODUCE — GREEN", "MEAT — RED" },
      SelectedIndex = 0,
      TextColor = Colors.White,
      BackgroundColor = PosTheme.C("#163149"),
      FontSize = 19
    };
    modes.Add(layout); modes.Add(theme, 1, 0);
    content.Add(modes, 0, 1);
    list = new CollectionView
    {
      SelectionMode = SelectionMode.Single,
      VerticalScrollBarVisibility = ScrollBarVisibility.Always,
      BackgroundColor = PosTheme.C("#091B2A"),
      ItemTemplate = new DataTemplate(() =>
      {
        var g = new Grid { Padding = 12, ColumnSpacing = 12, RowSpacing = 3 };
        g.ColumnDefinitions.Add(new(GridLength.Star));
        g.ColumnDefinitions.Add(new(new GridLength(120)));
        g.ColumnDefinitions.Add(new(new GridLength(90)));
        g.RowDefinitions.Add(new(GridLength.Auto));
        g.RowDefinitions.Add(new(GridLength.Auto));
        var name = PosTheme.Text("", 20, bold: true);
        name.SetBinding(Label.TextProperty, "Description");
        g.Add(name);
        var barcode = PosTheme.Text("", 16, "#91B8D1");
        barcode.SetBinding(Label.TextProperty, "Barcode");
        g.Add(barcode, 0, 1);
        var price = PosTheme.Text("", 21, "#BFEBD8", true);
        price.SetBinding(Label.TextProperty, "Price");
        g.Add(price, 1, 0);
        var copies = PosTheme.Text("", 19, "#A6DDF6", true);
        copies.SetBinding(Label.TextProperty, new Binding("Copies", stringFormat: "{0} copies"));
        g.Add(copies, 2, 0);
        return g;
      })
    };
    content.Add(list, 0, 2);
    status = PosTheme.Text("", 16, "#9CDDF5");
    content.Add(status, 0, 3);
    var actions = new Grid { ColumnSpacing = 7 };
    // Each call appends a star column, so the buttons share the width equally in the order they
    // are added.
    void Button(string caption, string tone, Action action)
    {
      int index = actions.ColumnDefinitions.Count;
      actions.ColumnDefinitions.Add(new(GridLength.Star));
      actions.Add(new PosButton(caption, tone, clicked: action) { HeightRequest = 55 }, index, 0);
    }
    // The returned tasks are discarded; each method catches its own exceptions and reports them in
    // the status label.
    Button("New sign", "green", () => _ = Edit(true));
    Button("Edit", "blue", () => _ = Edit(false));
    Button("Copies", "purple", () => _ = Copies());
    Button("More", "slate", () => _ = More());
    Button("Preview", "green", () => _ = Preview());
    // Close is ignored while an action is still running.
    Button("Close", "red", () => { if (!busy) DismissAsync(); });
    content.Add(actions, 0, 4);
    SetCard(content, 1100, 740);
    Paint();
  }
  /// <summary>
  /// Assigning a fresh array makes the list rebind. Selection is found again by Id because saved
  /// records are new instances. With two signs at 1 and 3 copies the status reads "2 saved sign(s)
  /// · 4 copies selected".
  /// </summary>
  private void Paint(Guid? selected = null)
  {
    list.ItemsSource = signs.ToArray();
    list.SelectedItem = selected == null ? null : signs.FirstOrDefault(x => x.Id == selected.Value);
    status.Text = $"{signs.Count} saved sign(s) · {signs.Sum(x => x.Copies)} copies selected";
    if (list.SelectedItem != null) list.ScrollTo(list.SelectedItem, position: ScrollToPosition.MakeVisible, animate: false);
  }
  /// <summary>
  /// If save throws, book and signs stay as they were and the exception reaches the caller's catch.
  /// </summary>
  private async Task Persist(IReadOnlyList<CatalogSign> changed, Guid? selected = null)
  {
    var saved = await save(book, changed);
    book = saved; signs = saved.Signs.ToList(); Paint(selected);
  }
  private async Task Edit(bool create, CatalogSign? initial = null)
  {
    if (busy || closing) return;
    // An initial sign comes from More after loading a catalog item; otherwise a blank ORANGE sign
    // is created or the selected one is used.
    var sign = initial ?? (create ? new CatalogSign(Guid.NewGuid(), "", "", "0.00", "", "", "", "", "EA", "", "", "", "", "", false, "ORANGE", 0) : list.SelectedItem as CatalogSign);
    if (sign == null) { status.Text = "Select a sign to edit."; return; }
    busy = true;
    try
    {
      // The callback upserts by Id, replacing a matching sign or appending a new one, then saves
      // and reselects the result.
      var editor = new CatalogSignEditorPage(gateway, sign, rules, imageDirectory, async result =>
      {
        var changed = signs.ToList();
        int index = changed.FindIndex(x => x.Id == result.Id);
        if (index < 0) changed.Add(result); else changed[index] = result;
        await Persist(changed, result.Id);
      });
      // Busy stays true until the editor closes, so no other action can start meanwhile.
      await ShowChildDialogAsync(editor);
    }
    catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
    finally { busy = false; }
  }
  private async Task Copies()
  {
    if (busy || closing) return;
    if (list.SelectedItem is not CatalogSign selected) { status.Text = "Select a sign to set its number of copies."; return; }
    busy = true;
    try
    {
      var keypad = new NumericEntryDialog(selected.Description, selected.Copies, PosNumericMode.Quantity, title: "Number of copies", maximum: 99);
      await ShowChildDialogAsync(keypad);
      var value = await keypad.Answer;
      if (value == null) return;
      // Fractions are rejected, e.g. 2.5 throws while 3.0 is accepted and cast to 3.
      if (value.Value != decimal.Truncate(value.Value)) throw new ArgumentException("The number of copies must be a whole number.");
      // Only the selected sign's count changes; every other sign is passed through unchanged.
      await Persist(signs.Select(x => x.Id == selected.Id ? x with { Copies = (int)value.Value } : x).ToArray(), selected.Id);
    }
    catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
    finally { busy = false; }
  }
  private async Task More()
  {
    if (busy || closing) return;
    busy = true;
    CatalogSign? added = null;
    try
    {
      var actions = new List<string>();
      if (itemId != null) actions.Add("Add current catalog item");
      actions.AddRange(["One copy of each", "Clear copies", "Delete selected sign", "Delete all signs"]);
      var menu = new PosChoiceDialog("Sign options", null, actions, "Back", true, false);
      await ShowChildDialogAsync(menu);
      var action = await menu.Answer;
      // The catalog read runs on the thread pool and is cancelled after 15 seconds.
      if (action == "Add current catalog item" && itemId is { } id)
      {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        added = await Task.Run(() => gateway.ReadCatalogSignAsync(id, imageDirectory, timeout.Token));
      }
      else if (action == "One copy of each") await Persist(signs.Select(x => x with { Copies = 1 }).ToArray());
      else if (action == "Clear copies") await Persist(signs.Select(x => x with { Copies = 0 }).ToArray());
      else if (action is "Delete selected sign" or "Delete all signs")
      {
        var selected = list.SelectedItem as CatalogSign;
        if (action == "Delete selected sign" && selected == null) { status.Text = "Select a sign first."; return; }
        // Deleting one sign shows its description as the message; deleting all shows a fixed
        // warning.
        var confirm = new PosChoiceDialog($"{action}?", action == "Delete all signs" ? "Delete the saved sign designs in this station?" : selected!.Description, ["Delete", "Keep signs"], "Keep signs", false, false);
        await ShowChildDialogAsync(confirm);
        // Delete all saves an empty list.
        if (await confirm.Answer == "Delete") await Persist(action == "Delete all signs" ? Array.Empty<CatalogSign>() : signs.Where(x => x.Id != selected!.Id).ToArray());
      }
    }
    catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
    finally { busy = false; }
    // This runs after finally has cleared busy, because Edit returns at once while busy is true.
    if (added != null && !closing) await Edit(true, added);
  }
  private async Task Preview()
  {
    if (busy || closing) return;
    busy = true;
    try
    {
      // This snapshot means the background render is unaffected if signs is replaced while it
      // runs.
      var copies = signs.ToArray();
      var format = (CatalogSignLayout)layout.SelectedIndex;
      var colors = (CatalogSignTheme)theme.SelectedIndex;
      status.Text = "Preparing the selected signs…";
      // Rendering runs off the UI thread with today's date, and LocalImage supplies picture data.
      string html = await Task.Run(() => CatalogSignReport.Html(copies, format, colors, DateOnly.FromDateTime(DateTime.Today), LocalImage));
      await ShowChildDialogAsync(new CatalogSignPreviewPage(html));
      status.Text = "Preview closed · Copies remain selected. Use Clear copies when finished.";
    }
    catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
    finally { busy = false; }
  }
  /// <summary>
  /// Turns a sign picture path into a data URI. It returns null for a blank path or a missing file.
  /// It throws for other extensions, or for files over 2,097,152 bytes (2 × 1024 × 1024). The
  /// extension is checked before existence, so a missing .gif still throws.
  /// </summary>
  internal static string? LocalImage(string? path)
  {
    if (string.IsNullOrWhiteSpace(path)) return null;
    string full = Path.GetFullPath(path);
    string ext = Path.GetExtension(full).ToLowerInvariant();
    if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp")) throw new ArgumentException("Use a PNG, JPEG or BMP sign picture.");
    var info = new FileInfo(full);
    if (!info.Exists) return null;
    if (info.Length > 2_097_152) throw new ArgumentException("Choose a sign picture smaller than 2 MB.");
    byte[] data = File.ReadAllBytes(full);
    // Both .jpg and .jpeg produce the jpeg media type.
    string type = ext == ".png" ? "png" : ext == ".bmp" ? "bmp" : "jpeg";
    return "data:image/" + type + ";base64," + Convert.ToBase64String(data);
  }
  /// <summary>
  /// Handlers test this flag after their awaits finish.
  /// </summary>
  protected override void OnClosed() => closing = true;
}
