using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

sealed partial class MainWindow : Window
{
    async Task OpenCatalogItem(CatalogItemSummary? selected)
    {
        // A second tap while an item is opening, or any tap after close, is ignored. This keeps
        // two editors from being open at once.
        if (busy || closed) return;
        busy = true;
        CatalogShell();
        CatalogItemSave? saved = null;
        try
        {
            CatalogItem? item = null;
            if (selected is not null)
            {
                status.Text = $"Opening {selected.Description}…";
                // The 15-second limit is linked to the window lifetime, so closing the window also
                // cancels a read that is still pending.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                // A null read means the item disappeared after it was listed. Throwing here routes
                // the message through the catch below instead of opening an empty editor.
                item = await _cart.ReadCatalogItemAsync(selected.Id, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
            }
            saved = await ShowCatalogEditor(item, null);
            if (saved is not null)
                status.Text = saved.Completed ? "Item saved · Catalog updated." : "Item saved locally · Synchronization pending.";
        }
        catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
        finally { busy = false; if (!closed) CatalogShell(); }
        // The catalog list is reopened only after a save and after the finally block has cleared
        // busy. A cancelled editor returns null and leaves the list as it was.
        if (saved is not null && !closed) await CatalogWindow(page);
    }

    sealed partial class CatalogEditorWindow
    {
        internal bool busy, closed;
        internal PosGrid keyboardPanel = null!;
        internal Button keyboard = null!;
        internal TextBox? keyboardTarget;
        internal CatalogItem? before;
        internal CatalogItem draft = null!;
        internal Dictionary<string, Control> controls = null!;
        internal MainWindow owner = null!;
        internal Dictionary<string, string> selectedNames = null!;
        internal bool painting;
        internal StackPanel fields = null!;
        internal PosGrid identity = null!;
        internal Dictionary<string, Button> tabButtons = null!;
        internal string tab = null!;
        internal TextBlock feedback = null!;
        internal TaxRates taxes;
        internal decimal sectionMarkup;
        internal Button save = null!, cancel = null!, topClose = null!;
        internal Action close = null!;
        internal TaskCompletionSource<CatalogItemSave?> answer = null!;
        internal CatalogItemRelations relations;
        internal PosGrid body = null!;
        internal bool compact;

        internal void Toggle()
        {
            if (busy || closed) return;
            // The keyboard is built on its first toggle and reused afterwards.
            if (keyboardPanel.Children.Count == 0) BuildKeyboard();
            keyboardPanel.Visibility = keyboardPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            CatalogButtonGlyph(keyboard, "\uE765", keyboardPanel.Visibility == Visibility.Visible ? "Hide keyboard" : "Keyboard", 18);
            // Focus goes back to the last field typed into, so typing can continue after the panel
            // is shown or hidden.
            keyboardTarget?.Focus();
        }

        void BuildKeyboard()
        {
            string[] rows = ["1234567890", "QWERTYUIOP", "ASDFGHJKLÑ", "ZXCVBNM-.'/"];
            for (int i = 0; i < 4; i++)
            {
                PosGrid row = Ui.Grid("*", string.Join(',', rows[i].Select(_ => "*")), 4, -1);
                for (int l = 0; l < rows[i].Length; l++)
                {
                    string value = rows[i][l].ToString();
                    Button key = Ui.Button(value, () => Type(value), "slate", null, 16);
                    // Keys cannot take focus, so the focused field stays the typing target while
                    // staff tap the on-screen keys.
                    key.Focusable = false;
                    key.Margin = new(1);
                    Ui.Put(row, key, 0, l);
                }
                Ui.Put(keyboardPanel, row, i, 0);
            }
            PosGrid actions = Ui.Grid("*", "2*,3*,2*,2*", 5, -1);
            Button clear = Ui.Button("Clear", ClearTarget, "red", null, 14);
            Button space = Ui.Button("Space", Space, "slate", null, 14);
            Button delete = Ui.Button("Delete", Backspace, "purple", null, 14);
            Button hide = Ui.Button("Hide", Toggle, "blue", null, 14);
            CatalogButtonGlyph(clear, "\uE738", "Clear", 17);
            CatalogButtonGlyph(delete, "\uE74D", "Delete", 17);
            Ui.Put(actions, clear, 0, 0);
            Ui.Put(actions, space, 0, 1);
            Ui.Put(actions, delete, 0, 2);
            Ui.Put(actions, hide, 0, 3);
            Ui.Put(keyboardPanel, actions, 4, 0);
        }

        void ClearTarget()
        {
            if (keyboardTarget is null) return;
            TextBox box = keyboardTarget;
            box.Clear();
            box.Focus();
        }

        void Space() => Type(" ");

        void Backspace() => Type(null);

        void Type(string? value)
        {
            // Typing is ignored when no field has been focused or the target is read-only.
            if (keyboardTarget is not { IsReadOnly: false } box) return;
            int start = box.SelectionStart;
            int length = box.SelectionLength;
            // Backspace with no selection deletes the character before the caret, for example
            // caret 4 removes index 3. At position 0 it removes nothing.
            if (value is null && length == 0 && start > 0)
            {
                start--;
                length = 1;
            }
            string text = box.Text.Remove(start, length).Insert(start, value ?? "");
            // A keystroke that would exceed MaxLength is dropped whole rather than truncated. The
            // box then keeps its previous text and caret.
            if (box.MaxLength > 0 && text.Length > box.MaxLength) return;
            box.Text = text;
            // The caret lands after the inserted text. After a deletion it stays at the start of
            // the removed range.
            box.Select(start + (value?.Length ?? 0), 0);
            box.Focus();
        }

        FrameworkElement Field(string name, string? caption = null)
        {
            CatalogItemField definition = CatalogItemRules.Fields.Single(x => x.Name == name);
            var panel = new StackPanel { Margin = new(6) };
            panel.Children.Add(Ui.Text(caption ?? FieldTitle(definition), 12, false, "Accent"));
            Control editor;
            // The barcode can be set only on a new item. Once an existing item is opened, it is
            // locked.
            bool locked = definition.ReadOnly || before is not null && name == "BARCODE";
            // A one-digit number field becomes a checkbox only while its current value is exactly
            // "0" or "1". Any other stored value keeps a text box so the value is not lost.
            bool flag = definition.Maximum == 1 && definition.Kind == CatalogFieldKind.Decimal && draft.Text(name) is "0" or "1";
            if (flag)
            {
                var check = new CheckBox
                {
                    IsChecked = draft.Text(name) == "1",
                    Content = caption ?? FieldTitle(definition),
                    MinHeight = 48,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                editor = check;
                // The checkbox shows its own caption, so the separate caption text is removed to
                // avoid showing it twice.
                panel.Children.Clear();
                Border card = Ui.Card(check, 7);
                card.Padding = new(10, 0, 10, 0);
                panel.Children.Add(card);
            }
            else if (name is "UNIT" or "MEASURE" or "SERIAL")
            {
                string[] options = name switch
                {
                    "UNIT" => ["None", "Ounce", "Pound", "Fluid ounce", "Pint", "Quart", "Gallon", "Milliliter", "Liter", "Count"],
                    "SERIAL" => ["None", "Weight price", "Count price", "Pieces price"],
                    _ => ["None", "Each", "Case pack", "Kit", "Pound", "Ounce", "Bottle", "Count", "Boxes"]
                };
                var combo = new ComboBox
                {
                    ItemsSource = options,
                    SelectedIndex = int.TryParse(draft.Text(name), out int index) && index >= 0 && index < options.Length ? index : 0,
                    FontSize = 16
                };
                PaintEditor(combo);
                editor = combo;
                panel.Children.Add(combo);
            }
            else
            {
                var box = new TextBox
                {
                    Text = draft.Text(name),
                    IsReadOnly = locked,
                    FontSize = 16,
                    MinHeight = 48,
                    Padding = new(11, 6, 11, 6),
                    MaxLength = definition.Kind == CatalogFieldKind.Text ? definition.Length : 20
                };
                PaintEditor(box);
                Ui.SetCornerRadius(box, new CornerRadius(5));
                box.GotFocus += (_, _) =>
                {
                    // Read-only boxes never become the keyboard target, so the on-screen keys
                    // cannot change locked values.
                    if (!box.IsReadOnly) keyboardTarget = box;
                };
                editor = box;
                panel.Children.Add(box);
            }
            editor.IsEnabled = !locked;
            controls[name] = editor;
            AutomationProperties.SetName(editor, caption ?? FieldTitle(definition));
            return panel;
        }

        async Task<FrameworkElement> Choice(string name, string caption)
        {
            // Sections are filtered by department only when DPTO holds a positive number.
            // Otherwise the full section list is requested.
            int? department = name == "SECTION" && int.TryParse(draft.Text("DPTO"), out int id) && id > 0 ? id : null;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(owner._lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            // Each lookup has its own 12-second limit. The list loads in the loop in Paint, which
            // awaits each one in turn, so a slow database delays the whole Information tab.
            IReadOnlyList<CatalogItemChoice> choices = await owner._cart.ReadCatalogChoicesAsync(name, "", department, timeout.Token);
            var panel = new StackPanel { Margin = new(6), Children = { Ui.Text(caption, 12, false, "Accent") } };
            var combo = new ComboBox { ItemsSource = choices, SelectedValuePath = "Id", FontSize = 16, MinHeight = 48 };
            PaintEditor(combo);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            combo.ItemTemplate = new DataTemplate { VisualTree = text };
            int? selected = CatalogItemReferenceRules.LookupId(draft, name);
            combo.SelectedValue = selected;
            // A stored id that is missing from the lookup list would leave the combo box empty.
            // The id is therefore added at the top, using a remembered name or a placeholder, so
            // the stored id stays in the list.
            if (combo.SelectedIndex < 0 && selected.HasValue)
            {
                combo.ItemsSource = choices.Prepend(new CatalogItemChoice(selected.Value, selectedNames.GetValueOrDefault(name, "Existing value #" + selected), null, 0)).ToArray();
                combo.SelectedValue = selected;
            }
            controls[name] = combo;
            panel.Children.Add(combo);
            return panel;
        }

        internal async Task Paint()
        {
            if (closed) return;
            // painting stays true while controls are rebuilt. The finally block clears it even
            // when a lookup fails, so the flag never remains set.
            painting = true;
            // The control map is cleared together with the visual tree so it only refers to
            // editors on the current tab.
            fields.Children.Clear(); controls.Clear(); identity.Children.Clear();
            Ui.Put(identity, Field("BARCODE", "UPC / Barcode *"), 0, 0);
            Ui.Put(identity, Field("DESCRIP", "Description *"), 0, 1);
            foreach (var item in tabButtons)
            {
                bool active = item.Key == tab;
                item.Value.SetResourceReference(Control.BackgroundProperty, active ? "Key" : "Panel");
                item.Value.SetResourceReference(Control.BorderBrushProperty, active ? "Accent" : "Edge");
            }
            try
            {
                if (tab == "Information")
                {
                    var classification = new List<FrameworkElement>();
                    // Lookups are awaited one at a time and keep the order of this list, which
                    // sets the order of the fields on screen.
                    foreach ((string name, string caption) in new (string, string)[] { ("DPTO", "Department *"), ("CATEGORY", "Category"), ("VENDOR", "Vendor"), ("SECTION", "Section *"), ("FAMILY", "Group"), ("MIX", "Mix & Match"), ("ADDPLUSTAX", "Tare weight") })
                        classification.Add(await Choice(name, caption));
                    classification.Add(Field("REFERENCE", "Reference")); classification.Add(Field("LOCATION", "Location"));
                    fields.Children.Add(Group("Classification", "Department and section are required.", classification, 3));
                    fields.Children.Add(Group("Cost and units", "", [Field("MARKUPDEF", null), Field("CASEQTY", null), Field("CASECOST", null), Field("COST", null), Field("VOLUMEN", null), Field("UNIT", null), Field("UNITSYMBOL", null), Field("UNITPRICE", null), Field("MEASURE", null)], 3));
                    var behavior = new List<FrameworkElement>();
                    foreach (string name in new[] { "FOODSTAMP", "WIC", "DELI", "KIT", "QTY_ASK", "PRICE_ASK", "CONTROLLED", "TAX1", "TAX2", "TAX3", "TAX4", "TAX5", "SERIAL" }) behavior.Add(Field(name, null));
                    fields.Children.Add(Group("POS and tax behavior", "", behavior, 3));
                    var prices = new List<FrameworkElement>();
                    for (int i = 1; i <= 5; i++) { prices.Add(Field($"UNITNAME{i}", $"Price {i} · Unit name")); prices.Add(Field($"UNITSALE{i}", $"Price {i} · Qty sale")); prices.Add(Field($"PRICE{i}", $"Price {i} · Price sale")); }
                    fields.Children.Add(Group("Prices", "", prices, 3));
                }
                else if (tab == "Status")
                {
                    fields.Children.Add(Group("Status", "", [Field("POINT_BONUS", null), Field("XSORT", null), Field("DATECREATED", null), Field("DATEUP", null), Field("USERS", null), Field("MAXONHAND", null), Field("MINONHAND", null), Field("ORDER_POINT", null), Field("NOTDISCOUNT", null)], 3));
                    fields.Children.Add(Group("Image and references", "", [Field("IMAGE_PATH", null), Field("NUMSTOCK1", null), Field("NUMSTOCK2", null), Field("NUMSTOCK3", null)], 3));
                }
                else if (tab == "Aux. codes") await auxCodes();
                else await relation(tab == "Promotions" ? CatalogItemRelationKind.Promotions : tab == "Vendor info" ? CatalogItemRelationKind.Vendors : CatalogItemRelationKind.Modifiers);
                // This hint is shown only when the tab built without error. A failure shows the
                // error text instead.
                feedback.Text = "Review the item details before saving.";
            }
            catch (Exception ex) { feedback.Text = UserFacingMessages.Text(ex.Message); }
            finally { painting = false; CatalogShell(); }
        }
    }
}
