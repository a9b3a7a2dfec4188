/*
 * Builds a point-of-sale button that picks its color tone from its caption and its finish from
 * stored preferences, and a modal dialog where the user picks a theme, a button style, original or
 * flat effects, sale shortcuts and background dimming. The dialog keeps one selection value that
 * every control replaces with an edited copy. Choices that change how things look then call
 * RefreshChoices, which rebuilds the style samples, the effect choices and the preview from that
 * value. Apply, Cancel or closing the modal completes Answer once, with the selection or null,
 * guarded by the closing flag.
 */
namespace OblaRo.App;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

/// <summary>
/// A caption can override the tone the caller asks for, so Clear and Cancel buttons look the same
/// on every screen whatever tone they are given.
/// </summary>
sealed class PosButton : GlossyButton
{
    // Without an icon and size, a button has none and the most common button text size, 18. The callers' long form
    // is (..., horizontal, appearance, soft, centerLight, keepInputFocus), as the sale screen passes its own theme
    // and finish; a finish not given follows the stored preferences the sale screen reads.
    public PosButton(string caption, string tone, string? icon = null, double fontSize = 18,
        Action? clicked = null, bool horizontal = false, PosAppearance? appearance = null,
        bool? soft = null, bool? centerLight = null, bool keepInputFocus = false, bool compact = false)
        : base(caption, ActionTone(caption, tone), icon, fontSize, clicked, horizontal, null,
            soft ?? Microsoft.Maui.Storage.Preferences.Default.Get("design-soft-buttons", true),
            centerLight ?? Microsoft.Maui.Storage.Preferences.Default.Get("pos-center-light", AppAppearance.Current.LoginColors),
            keepInputFocus, nativeAppearance: appearance)
    {
        // The compact caption is applied after the base constructor has built the button.
        if (compact) UseCompactSingleLineCaption();
    }

    static bool IsClear(string caption)
        => caption.Equals("Clear", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive matches: "CLEAR" gives orange and "cancel sale" gives red, but
    /// "Cancellation" keeps the given tone because only an exact "Cancel" or a "Cancel " prefix
    /// with a space counts.
    /// </summary>
    static string ActionTone(string caption, string tone)
        => IsClear(caption) ? "orange"
        : caption.Equals("Cancel", StringComparison.OrdinalIgnoreCase)
            || caption.StartsWith("Cancel ", StringComparison.OrdinalIgnoreCase) ? "red" : tone;
}

internal sealed class PosAppearanceDialog : PosModalView
{
    /// <summary>
    /// With asynchronous continuations, code awaiting Answer does not run inline inside the
    /// TrySetResult calls in Finish or OnClosed.
    /// </summary>
    readonly TaskCompletionSource<PosAppearanceSelection?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Theme frames, keyed by theme Id, are kept across refreshes so only their outline colors
    /// change; Add throws if two themes share an Id.
    /// </summary>
    readonly Dictionary<string, Border> themes = [];
    /// <summary>
    /// Two columns, one row: Original in column 0 and Flat in column 1, rebuilt on every refresh.
    /// </summary>
    readonly Grid lighting = new() { RowSpacing = 8, ColumnSpacing = 8, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) },
        RowDefinitions = { new(64) } };
    readonly ContentView preview = new();
    /// <summary>
    /// Four columns by two rows: the five button styles fill the first row and put the fifth in
    /// column 0 of the second.
    /// </summary>
    readonly Grid buttonStyles = new() { ColumnSpacing = 8, RowSpacing = 8,
        ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star) },
        RowDefinitions = { new(52), new(52) } };
    /// <summary>
    /// Starts from the stored settings; every choice replaces it with an edited copy, so nothing
    /// here is saved until the caller handles Answer.
    /// </summary>
    PosAppearanceSelection selected = PosAppearanceSelection.Read();
    /// <summary>
    /// Set before the answer is given so the result is set at most once and a second close or click
    /// does nothing.
    /// </summary>
    bool closing;
    public Task<PosAppearanceSelection?> Answer => answer.Task;

    public PosAppearanceDialog()
    {
        var root = new VerticalStackLayout { Padding = 24, Spacing = 18, Children =
        {
            PosTheme.Text("Appearance", 28, "#F2F6FF", true),
            PosTheme.Text("Choose your colors and display style.", 16, AppAppearance.Current.Muted),
        }};
        var layout = new Grid { ColumnSpacing = 22, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
        var choices = new VerticalStackLayout { Spacing = 12, Children =
        {
            PosTheme.Text("System theme", 21, "#F2F6FF", true)
        }};
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8,
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
        // Themes go two per row, and a row is added only at even indexes, e.g. with five themes
        // index 4 lands in column 0 of row 2.
        for (var i = 0; i < PosAppearance.All.Count; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition(58));
            var theme = PosAppearance.All[i];
            // Each theme button is built from that theme's own values, so the option shows its own
            // look; clicking it swaps only the Theme part of the selection and refreshes.
            var themeButton = new GlossyButton(theme.Name, "slate", "palette", 14,
                () => { selected = selected with { Theme = theme }; RefreshChoices(); },
                true, theme.Keys, false, false, false, null, theme.NativeControls, theme,
                "original");
            themeButton.AlignCaptionLeft();
            themeButton.SetFontSize(14);
            var item = ChoiceFrame(themeButton);
            themes.Add(theme.Id, item);
            grid.Add(item, i % 2, i / 2);
        }
        choices.Children.Add(grid);
        layout.Add(choices);
        // The checkbox writes into the selection without a refresh, since nothing in the preview
        // depends on the shortcut setting.
        var saleShortcuts = new CheckBox { IsChecked = selected.ShowSaleShortcuts,
            Color = AppAppearance.Accent, VerticalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(saleShortcuts, "Show left sale shortcuts");
        saleShortcuts.CheckedChanged += (_, args) =>
            selected = selected with { ShowSaleShortcuts = args.Value };
        var saleShortcutsRow = new Grid { ColumnSpacing = 8, MinimumHeightRequest = 44,
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) },
            Children =
            {
                saleShortcuts,
            }};
        var saleShortcutsLabel = PosTheme.Text("Show left sale shortcuts", 16, "#F2F6FF");
        saleShortcutsLabel.VerticalOptions = LayoutOptions.Center;
        // Tapping the label flips the checkbox, which raises CheckedChanged, so both paths update
        // the selection the same way.
        saleShortcutsLabel.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => saleShortcuts.IsChecked = !saleShortcuts.IsChecked)
        });
        saleShortcutsRow.Add(saleShortcutsLabel, 1, 0);
        choices.Children.Add(saleShortcutsRow);
        choices.Children.Add(PosTheme.Text("This computer only. Hide to give products and payments more room; the sale and totals keep their width.",
            14, AppAppearance.Current.Muted));
        var effects = new VerticalStackLayout { Spacing = 12, Children =
        {
            PosTheme.Text("Button style", 21, "#F2F6FF", true),
            buttonStyles,
            PosTheme.Text("Native, Super Lite and Kiosk keep their own buttons.", 14, AppAppearance.Current.Muted),
            PosTheme.Text("Display effects", 21, "#F2F6FF", true),
            lighting,
            PosTheme.Text("Original keeps your current effects. Flat removes decorative effects.",
                16, AppAppearance.Current.Muted),
        }};
        // Like the shortcut box, this edits the selection directly and leaves the preview as it
        // is.
        var dimBackground = new CheckBox { IsChecked = selected.DimDialogBackground,
            Color = AppAppearance.Accent, VerticalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(dimBackground, "Dim background behind dialogs");
        dimBackground.CheckedChanged += (_, args) =>
            selected = selected with { DimDialogBackground = args.Value };
        var dimRow = new Grid { ColumnSpacing = 8,
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) },
            Children =
            {
                dimBackground,
            }};
        var dimLabel = PosTheme.Text("Dim background behind dialogs", 16, "#F2F6FF");
        dimLabel.VerticalOptions = LayoutOptions.Center;
        dimLabel.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => dimBackground.IsChecked = !dimBackground.IsChecked)
        });
        dimRow.Add(dimLabel, 1, 0);
        effects.Children.Add(dimRow);
        effects.Children.Add(PosTheme.Text("Turn off to keep the screen behind dialogs at full brightness.",
            14, AppAppearance.Current.Muted));
        effects.Children.Add(PosTheme.Text("Preview", 17, AppAppearance.Current.Muted, true));
        effects.Children.Add(preview);
        layout.Add(effects, 1, 0);
        root.Children.Add(layout);
        var buttons = new Grid { ColumnSpacing = 12,
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
        // The "Cancel" caption makes PosButton red whatever tone is passed; Cancel answers null,
        // while Apply answers the selection as it is at the moment of the click.
        buttons.Add(new PosButton("Cancel", "slate", "cancel", 18,
            () => Finish(null)) { HeightRequest = 54 });
        buttons.Add(new PosButton("Apply", "green", "check", 18,
            () => Finish(selected)) { HeightRequest = 54 }, 1, 0);
        root.Children.Add(buttons);
        SetCard(root, 960);
        // The style, effect and preview areas start empty and the theme frames have no outline
        // color until this first refresh.
        RefreshChoices();
    }

    static Border ChoiceFrame(View content)
    {
        var frame = new Border { Content = content, Padding = 2, StrokeThickness = 2,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 } };
        AppAppearance.Preserve(frame);
        return frame;
    }

    /// <summary>
    /// Rebuilds the samples and the preview from scratch on every call, so each one reflects the
    /// current theme; only the theme frames survive between calls.
    /// </summary>
    void RefreshChoices()
    {
        foreach (var item in themes)
            item.Value.Stroke = item.Key == selected.Theme.Id
                ? AppAppearance.Accent : PosTheme.C(AppAppearance.Current.Border);
        buttonStyles.Children.Clear();
        var styles = new[] { ("original", "Current"), ("filled", "Filled"), ("soft", "Soft"), ("outline", "Outline"), ("raised", "Raised") };
        for (var i = 0; i < styles.Length; i++)
        {
            var (id, title) = styles[i];
            // Each sample is drawn with the current selection but its own style, showing how the
            // chosen theme would look in that style.
            var sample = SampleButton(selected with { ButtonStyle = id }, title, "blue", null, 13,
                () => { selected = selected with { ButtonStyle = id }; RefreshChoices(); });
            SemanticProperties.SetDescription(sample, title + (selected.ButtonStyle == id ? ", selected" : ""));
            var frame = ChoiceFrame(sample);
            frame.Stroke = selected.ButtonStyle == id ? AppAppearance.Accent : PosTheme.C(AppAppearance.Current.Border);
            buttonStyles.Add(frame, i % 4, i / 4);
        }

        lighting.Children.Clear();
        for (var column = 0; column < 2; column++)
        {
            // Column 0 gives flat false (Original) and column 1 gives flat true (Flat).
            var flat = column == 1;
            var item = ChoiceFrame(SampleButton(selected with { FlatColors = flat },
                flat ? "Flat" : "Original", "slate", "brightness", 14,
                () => { selected = selected with { FlatColors = flat }; RefreshChoices(); }));
            item.Stroke = selected.FlatColors == flat ? AppAppearance.Accent : PosTheme.C(AppAppearance.Current.Border);
            lighting.Add(item, column, 0);
        }
        var selectedTheme = new VerticalStackLayout { Padding = 12, Spacing = 10, Children =
        {
            PosTheme.Text(selected.Theme.Name, 15, selected.Theme.Text, true),
        }};
        var row = new Grid { ColumnSpacing = 8, HeightRequest = 54,
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star), new(GridLength.Star) } };
        var examples = new[] { ("Search", "blue", "search"), ("Cash", "green", "money"), ("Cancel", "red", "cancel") };
        for (var i = 0; i < examples.Length; i++)
        {
            var (caption, tone, icon) = examples[i];
            // The example buttons have no action and are input-transparent, so the preview only
            // shows the look and never reacts to taps.
            var example = SampleButton(selected, caption, tone, icon, 12);
            example.InputTransparent = true;
            row.Add(example, i, 0);
        }
        selectedTheme.Children.Add(row);
        // The panel is drawn flat under the same three conditions that SampleButton uses to draw
        // buttons flat: flat colors, a Super Lite theme or native controls.
        var panel = new Border { Content = selectedTheme,
            Stroke = PosTheme.C(selected.Theme.Border),
            Background = PosTheme.Gradient(selected.Theme.PanelTop, selected.Theme.PanelBottom,
                selected.FlatColors || selected.Theme.SuperLite || selected.Theme.NativeControls),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 } };
        AppAppearance.Preserve(panel);
        preview.Content = panel;
    }

    static GlossyButton SampleButton(PosAppearanceSelection settings, string caption, string tone,
        string? icon, double size, Action? action = null)
    {
        // A Super Lite theme always uses its own tone colors, even with login buttons on;
        // otherwise login buttons take the shared login palette, turn the soft finish off and
        // force the center light on.
        var colors = settings.Theme.SuperLite
            ? settings.Theme.ColorsFor(tone)
            : settings.LoginButtons ? PosAppearance.LoginButtonColors(tone)
            : settings.Theme.ColorsFor(tone);
        var button = new GlossyButton(caption, tone, icon, size, action, true, colors,
            !settings.LoginButtons && settings.SoftButtons,
            settings.LoginButtons || settings.CenterLight, false,
            settings.FlatColors || settings.Theme.SuperLite || settings.Theme.NativeControls,
            settings.Theme.NativeControls,
            settings.Theme,
            settings.ButtonStyle);
        button.AlignCaptionLeft();
        button.SetFontSize(size);
        return button;
    }

    /// <summary>
    /// The flag is set before the await, so a second click during the dismissal is ignored. The
    /// result is set only after DismissAsync finishes, so code awaiting Answer resumes once the
    /// dialog has gone. If OnClosed runs during the dismissal, it finds the flag set and leaves the
    /// result to this method.
    /// </summary>
    async Task Finish(PosAppearanceSelection? selection)
    {
        if (closing) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(selection);
    }

    /// <summary>
    /// A close that does not come through Finish answers null, the same as Cancel, so code awaiting
    /// Answer always gets a result.
    /// </summary>
    protected override void OnClosed()
    {
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
