/*
 * Keeps an item editor's draft in step with its input controls, then validates it and saves it
 * through the cart, closing the editor with the saved result. It also loads and saves an existing
 * item's linked promotions, vendors and modifiers, and its alternate barcodes. The methods share
 * the `draft`, `before`, `relations`, `busy` and `closed` state. `CaptureIdentity` must succeed
 * before a tab switch or save goes ahead. Every remote call gets its own timeout, linked to the
 * window's lifetime token. The `answer` task is completed once, with the save result or with null.
 */
using OblaRo.Remote;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Connection;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace OblaRo.Wpf;

sealed partial class MainWindow : Window
{
    #region Full item editor
    sealed partial class CatalogItemEditor
    {
        /// <summary>
        /// Copies every bound control into a new draft, starting from the current one. While
        /// `painting` is set it returns true and writes nothing, so controls being filled in code
        /// do not feed back into the draft. A ticked checkbox gives "1". A combo holding a choice
        /// with Id 7 gives "7". A combo with no choice and SelectedIndex -1 gives "0". Any
        /// exception, including one from the rules, shows a message and returns false, which stops
        /// the caller.
        /// </summary>
        internal bool CaptureIdentity()
        {
            if (painting) return true;
            try
            {
                var item = draft;
                foreach (var (name, control) in controls)
                {
                    var text = control switch
                    {
                        TextBox input => input.Text.Trim(),
                        CheckBox box => box.IsChecked == true ? "1" : "0",
                        ComboBox combo => combo.SelectedItem is CatalogItemChoice choice
                            ? choice.Id.ToString(CultureInfo.InvariantCulture)
                            : Math.Max(0, combo.SelectedIndex).ToString(CultureInfo.InvariantCulture),
                        _ => item.Text(name)
                    };
                    // `Single` throws when the name matches no field or more than one, so a
                    // control with no rule entry fails the whole capture.
                    var control_kind = CatalogItemRules.Fields.Single(x => x.Name == name).Kind;
                    // Empty decimal fields are stored as "0" rather than as an empty string.
                    if (control_kind is CatalogFieldKind.Decimal
                        && text.Length == 0) text = "0";
                    if (name == "DESCRIP") text = CatalogItemEditorRules.Description(text);
                    item = item.Set(name, text);
                    // `draft` is not reassigned inside the loop, so `Apply` always compares
                    // against the values from before this pass, while `item` carries every change
                    // made so far.
                    if (name is "PRICE1" or "PRICE2" or "PRICE3" or "PRICE4" or "PRICE5"
                        or "VPRICE1" or "VPRICE2" or "VPRICE3" or "VPRICE4" or "VPRICE5"
                        or "VOLUMEN" or "TAX1" or "TAX2" or "TAX3" or "TAX4" or "TAX5"
                        or "CASECOST" or "UNIT")
                        item = CatalogItemEditorRules.Apply(draft, item, name, taxes, sectionMarkup);
                }
                // Each successful capture stamps USERS with 999 after all the fields are set.
                draft = item.Set("USERS",
                    999.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); return false; }
        }

        /// <summary>
        /// The capture runs before the tab changes, so input on the old tab is kept in the draft
        /// before `RefreshTab` rebuilds the view.
        /// </summary>
        internal async Task SwitchTab(string selected)
        {
            if (busy || closed || tab == selected || !CaptureIdentity()) return;
            tab = selected;
            await RefreshTab();
        }

        internal void ApplyCatalogBusy()
        {
            // Both flags are currently just the inverse of `busy`.
            bool enabled = !busy, editing = !busy;
            identity.IsEnabled = enabled;
            fields.IsEnabled = enabled;
            keyboard.IsEnabled = editing;
            save.IsEnabled = editing;
            cancel.IsEnabled = topClose.IsEnabled = !busy;
            foreach (var item in tabButtons.Values) item.IsEnabled = enabled;
            Ui.SetWorking(save, busy);
        }

        /// <summary>
        /// `before` is the stored item, or null for a new one. `ValidateChange` checks the draft
        /// against it before anything is sent. The save may run for up to 30 seconds, or less if
        /// the window lifetime ends first.
        /// </summary>
        internal async Task SaveCatalogItem()
        {
            if (busy || closed || !CaptureIdentity()) return;
            busy = true; ApplyCatalogBusy();
            feedback.Text = "Validating and saving item…";
            try
            {
                var item = CatalogItemRules.ValidateChange(draft, before, false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(fit._lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var result = await fit._cart.SaveCatalogItemAsync(before, item, timeout.Token);
                // This runs while `busy` is still true, but with a non-null result, so the guard
                // in `CloseCatalogItemEditor` lets it through.
                CloseCatalogItemEditor(result);
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); }
            finally { busy = false; if (!closed) ApplyCatalogBusy(); }
        }

        internal void CloseCatalogItemEditor(CatalogItemSave? result)
        {
            // A cancel (null result) is ignored while a save is in flight, and a second close does
            // nothing.
            if (closed || (busy && result == null)) return;
            closed = true;
            close();
            // `TrySetResult` means a completion that was already set is left alone instead of
            // throwing.
            answer.TrySetResult(result);
        }

        /// <summary>
        /// Relations are read once per editor and cached in `relations` for all three kinds. Add,
        /// edit and remove only change that cached copy until the matching save button is used.
        /// </summary>
        internal async Task ShowCatalogRelations(CatalogItemRelationKind kind)
        {
            if (before == null) { fields.Children.Add(Flyout(CatalogItemRelationRules.Title(kind), "Save the new item before adding linked records.", [], 3)); return; }
            if (relations == null)
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(fit._lifetime.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    relations = await fit._cart.ReadCatalogItemRelationsAsync(before.Id, timeout.Token);
                }
            }
            // Any kind other than Promotions or Vendors shows the modifiers list.
            IEnumerable<object> rows = kind switch
            { CatalogItemRelationKind.Promotions => relations.Promotions.Cast<object>(), CatalogItemRelationKind.Vendors => relations.Vendors.Cast<object>(), _ => relations.Modifiers.Cast<object>() };
            var panel = Ui.Grid("Auto,*,50,54", "*", 0, 8);
            panel.Children.Add(Ui.Text(CatalogItemRelationRules.Title(kind), 20, true, "Ink"));
            var table = new DataGrid { ItemsSource = rows.ToArray(), SelectionMode = DataGridSelectionMode.Single, AutoGenerateColumns = true, FontSize = 15, RowHeight = 48 };
            Ui.Put(panel, table, 1, 0, 1, 1);
            var pager = Ui.Grid("50", "110,*,110", 8, -1);
            Ui.Put(pager, Ui.Button("Previous", () => { }, "slate", null, 15), 0, 0, 1, 1);
            // Three rows, for example, show "3 record(s)"; an empty list shows "No records".
            var count = Ui.Text(rows.Any() ? rows.Count() + " record(s)" : "No records", 14, false, "Muted");
            count.TextAlignment = TextAlignment.Center;
            Ui.Put(pager, count, 0, 1, 1, 1);
            Ui.Put(pager, Ui.Button("Next", () => { }, "slate", null, 15), 0, 2, 1, 1);
            Ui.Put(panel, pager, 2, 0, 1, 1);
            var actions = Ui.Grid("54", "*,*,*,*", 8, -1);
            var add = Ui.Button("Add", () => EditCatalogRelation(kind, null), "blue", null, 16);
            var edit = Ui.Button("Edit selected", () => EditCatalogRelation(kind, table.SelectedItem), "slate", null, 16);
            // Removal rebuilds the tab without awaiting it; the discard keeps the button callback
            // synchronous.
            var remove = Ui.Button("Remove", () => { if (table.SelectedItem is { } row) { relations = RemoveRelation(relations, kind, row); _ = RefreshTab(); } }, "red", null, 16);
            var save = Ui.Button($"Save {CatalogItemRelationRules.Title(kind)}", () => SaveCatalogRelations(kind), "blue", null, 15);
            CatalogButtonGlyph(add, "\uE710", "Add", 18);
            CatalogButtonGlyph(edit, "\uE70F", "Edit selected", 18);
            CatalogButtonGlyph(remove, "\uE74D", "Remove", 18);
            CatalogButtonGlyph(save, "\uE74E", "Save " + CatalogItemRelationRules.Title(kind), 18);
            Ui.Put(actions, add, 0, 0, 1, 1); Ui.Put(actions, edit, 0, 1, 1, 1); Ui.Put(actions, remove, 0, 2, 1, 1); Ui.Put(actions, save, 0, 3, 1, 1);
            Ui.Put(panel, actions, 3, 0, 1, 1);
            var card = Ui.Card(panel, 9);
            card.Padding = new(18);
            fields.Children.Add(card);
        }

        /// <summary>
        /// Re-reads the stored relations and replaces only the chosen kind's list with the local
        /// edits. Both versions are passed so the cart receives the stored state and the intended
        /// state together.
        /// </summary>
        internal async Task SaveCatalogRelations(CatalogItemRelationKind kind)
        {
            if (before == null || relations == null || busy) return;
            busy = true; ApplyCatalogBusy();
            feedback.Text = "Saving " + CatalogItemRelationRules.Title(kind) + "…";
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(fit._lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var persisted = await fit._cart.ReadCatalogItemRelationsAsync(before.Id, timeout.Token);
                var normalized = kind switch
                {
                    CatalogItemRelationKind.Promotions => persisted with { Promotions = relations!.Promotions },
                    CatalogItemRelationKind.Vendors => persisted with { Vendors = relations!.Vendors },
                    _ => persisted with { Modifiers = relations!.Modifiers }
                };
                var result = await fit._cart.SaveCatalogRelationsAsync(before, kind, persisted, normalized, timeout.Token);
                // `Completed` false means the change was kept locally and still has to be
                // synchronized.
                feedback.Text = result.Completed ? "Tab saved successfully." : "Tab saved locally · Synchronization pending.";
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); }
            finally { busy = false; if (!closed) ApplyCatalogBusy(); }
        }

        /// <summary>
        /// A null `existing` means a new row is added. A null answer from the row dialog means it
        /// was cancelled and nothing changes.
        /// </summary>
        internal async Task EditCatalogRelation(CatalogItemRelationKind kind, object? existing)
        {
            if (before == null || relations == null || busy) return;
            var accepted = await fit.ShowCatalogRelationRow(kind, existing);
            if (accepted == null) return;
            relations = ReplaceRelation(relations, kind, existing, accepted);
            await RefreshTab();
        }

        /// <summary>
        /// Barcodes are not cached; they are read again on each build and handed to the window's
        /// shared barcode panel.
        /// </summary>
        internal async Task BuildBarcodeEditor()
        {
            if (before == null)
            {
                fields.Children.Add(Flyout("Alternate barcodes", "Save the new item before adding alternate barcodes.", [], 3));
                return;
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(fit._lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var raw = await fit._cart.ReadCatalogBarcodesAsync(before.Id, timeout.Token);
            var aliases = raw.ToList();
            var section = fields.Children;
            section.Add(await fit.BuildBarcodePanel(before, aliases, feedback));
        }

        internal void FitEditorHeight(object sender, SizeChangedEventArgs e)
        {
            // The editor body is clamped between 560 and 680 (compact) or 860. Compact with
            // ActualHeight 700 gives 700-88=612, which is kept. Non-compact with ActualHeight 500
            // gives 488, which is raised to 560.
            body.Height = Math.Max(560, Math.Min(compact ? 680 : 860, fit.ActualHeight - (compact ? 88 : 12)));
        }

        /// <summary>
        /// Unhooks the size handler. If the window was closed some other way, it completes the
        /// editor with null.
        /// </summary>
        internal void OnEditorClosed()
        {
            fit.SizeChanged -= FitEditorHeight;
            if (!closed)
            {
                closed = true;
                answer.TrySetResult(null);
            }
        }

        /// <summary>
        /// New items skip the context read. For a stored item, section markup and names are loaded
        /// before the first tab is drawn. A failed read shows a message and leaves the tab
        /// unrendered.
        /// </summary>
        internal async Task LoadCatalogContext()
        {
            try
            {
                if (before != null)
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(fit._lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    var context = await fit._cart.ReadCatalogItemContextAsync(before, timeout.Token);
                    sectionMarkup = context.SectionMarkup;
                    // Names are merged into `selectedNames`; a key that already exists is
                    // overwritten.
                    foreach (var (key, value) in context.Names) selectedNames[key] = value;
                }
                await RefreshTab();
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); }
        }
    }
    #endregion
}
