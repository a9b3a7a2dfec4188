/*
 * Builds a modal form for creating one catalog classification record, with field sections chosen
 * by the classification code passed to the constructor. Typed entries, flags and pickers all write
 * into one shared value dictionary, which also holds hidden defaults preset for some codes. Save
 * parses and checks every typed entry against its Field spec, applies extra checks for vendors and
 * Mix & Match, and then completes Answer with a copy of the dictionary. Cancel, or closing the
 * modal any other way, completes Answer with null. The closing flag makes sure Answer is completed
 * only once and the view is dismissed only once.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using OblaRo.Core;
using System.Globalization;

namespace OblaRo.App;

/// <summary>Catalog classification editor. Saving is only enabled when the caller allows it; otherwise the form can only be cancelled.</summary>
internal sealed class CatalogClassificationDraftPage : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not run inline inside
    /// TrySetResult while Finish or OnClosed is still running.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyDictionary<string, object?>?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<IReadOnlyDictionary<string, object?>?> Answer => this.answer.Task;

    /// <summary>
    /// Holds the result keyed by column name. It starts with hidden defaults, and checkboxes and
    /// pickers update it as they change. Typed entries are copied into it only during Save.
    /// </summary>
    private readonly Dictionary<string, object?> values = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each typed field spec to its Entry so Save can validate the text against that spec's
    /// kind, range and scale.
    /// </summary>
    private readonly Dictionary<Field, Entry> entries = new();
    private readonly CatalogMaintenanceDefinition definition;
    private readonly Label feedback;
    private readonly bool savingAvailable;
    /// <summary>
    /// Each group's grid with its built field views, kept so Reflow can lay the same views out
    /// again in one or two columns.
    /// </summary>
    private readonly List<(Grid Grid, View[] Fields)> groups = new();
    private readonly Grid body;
    /// <summary>
    /// Last Entry that received focus; the Keyboard button edits this entry.
    /// </summary>
    private Entry? focused;
    /// <summary>
    /// Set by whichever completion path runs first: Cancel, a successful Save, or OnClosed.
    /// </summary>
    private bool closing;

    public CatalogClassificationDraftPage(string field, int department, string departmentName, bool savingAvailable = false)
    {
        this.definition = CatalogMaintenanceDefinitions.Require(field);
        this.savingAvailable = savingAvailable;
        Grid grid = new() { Padding = 22, RowSpacing = 14, BackgroundColor = CatalogItemVisuals.Surface };
        grid.RowDefinitions.Add(new(GridLength.Auto));
        grid.RowDefinitions.Add(new(GridLength.Auto));
        grid.RowDefinitions.Add(new(GridLength.Star));
        grid.RowDefinitions.Add(new(GridLength.Auto));
        grid.RowDefinitions.Add(new(GridLength.Auto));

        this.body = grid;
        AppAppearance.Preserve(this.body);
        this.body.Add(CatalogItemVisuals.Label("New " + definition.Title.ToLowerInvariant(), 25, true));
        this.body.Add(CatalogItemVisuals.Label(definition.AutoAssignSourceKey ? "The code is assigned when the record is saved." : "Enter a unique Mix & Match code.", 14, muted: true), 0, 1);

        VerticalStackLayout form = new() { Spacing = 16 };
        // Default code "0" is used when the code is auto-assigned; otherwise the Code field's
        // parsed decimal replaces it on Save.
        this.values["code"] = "0";
        if (!definition.AutoAssignSourceKey)
            Group(form, "Identification",
                new Field("code", "Code *", "integer", true, 25, 1, int.MaxValue, 0));
        switch (field)
        {
            case "DPTO":
                this.values["tax_table"] = 0;
                this.values["pos"] = 0;
                this.values["picture"] = "";
                this.values["kitchen1"] = this.values["kitchen2"] = false;
                Group(form, "Department", Name(30), N("age_check", "Check age", true, 0, 32767, 0, "0"));
                Group(form, "POS and taxes", Flag("food_stamp", "EBT food"), Flag("wic", "WIC"), Flag("view_pos", "Visible at POS"), Flag("tax1", "Tax 1"), Flag("tax2", "Tax 2"), Flag("tax3", "Tax 3"), Flag("tax4", "Tax 4"), Flag("tax5", "Tax 5"));
                break;
            case "SECTION":
                // Stored as an invariant-culture string, so department 7 becomes "7" no matter
                // what the device culture is.
                this.values["department_key"] = department.ToString(CultureInfo.InvariantCulture);
                this.values["pos"] = 0;
                form.Add(CatalogItemVisuals.Card(CatalogItemVisuals.Label("Department: " + (departmentName ?? "#" + department), 17, true)));
                Group(form, "Section", Name(25), N("markup_default", "Default mark-up %", min: -9999999999.99m, scale: 2, initial: "0"), new Field("picture", "Picture", Length: 20), Flag("no_point", "No points"), Flag("view_pos", "Visible at POS"));
                Group(form, "Hourly charge", N("charge_hour", "Amount", scale: 2, initial: "0"), Flag("percent", "Percentage"), Time("hour_start", "Start time", 20), Time("hour_end", "End time", 20), Time("hour_start_2", "Second start time", 10), Time("hour_end_2", "Second end time", 20));
                break;
            case "CATEGORY":
            case "FAMILY":
            case "SELECTION":
                Group(form, definition.Title, Name(25));
                break;
            case "ADDPLUSTAX":
                Group(form, "Tare weight", Name(20), N("tare", "Weight *", max: 999999.9999m, scale: 4));
                break;
            case "KDS":
                Group(form, "Container deposit", Name(30), N("price", "Value *", scale: 2), N("unit", "Unit", true, max: int.MaxValue));
                break;
            case "VENDOR":
                this.values["interface_id"] = 0;
                // Creation date is fixed when the form opens, not when it is saved.
                this.values["date_created"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                Group(form, "Vendor", Name(40), Choice("vendor_type", "Type *", "SUPPLIER", "SERVICES PROVIDERS"), Choice("status", "Status *", "ACTIVE", "CANCELLED"), Choice("terms", "Terms *", "NET 15", "NET 30", "NET 60", "CONSIGNMENT", "COD", "DUE ON RECEIPT", "PREVIOUS RECEIPT"), N("credit_limit", "Credit limit *", min: -9999999999.99m, scale: 2), new Field("account_number", "Account #", Length: 15));
                Group(form, "Address and contact", new Field("street", "Street", Length: 40), new Field("city", "City", Length: 20), new Field("state", "State", Length: 3), new Field("zip", "ZIP", Length: 14), new Field("country", "Country", Length: 20), new Field("telephone", "Telephone", Length: 10), new Field("fax", "Fax", Length: 20), new Field("email", "E-mail", Length: 45), new Field("contact_name", "Contact", Length: 30), new Field("contact_phone", "Contact phone", Length: 10));
                break;
            case "MIX":
                this.values["loyalty"] = 0;
                Group(form, "Mix & Match", new Field("description", "Description *", Required: true), N("regular_price", "Regular price *", scale: 2), N("quantity", "Quantity *", true, 1, 32767, 0, "1"), N("offer_price", "Offer price *", scale: 2), N("discount_amount", "Discount amount", scale: 2), N("margin_percent", "Margin %", max: 999999.99m, scale: 2), N("purchase_limit", "Purchase limit", true, 0, 32767, 0), N("minimum_purchase", "Minimum purchase", scale: 2), new Field("start_date", "Starting (YYYY-MM-DD)", "date", Length: 10), new Field("end_date", "Ending (YYYY-MM-DD)", "date", Length: 10));
                break;
        }
        this.body.Add(new ScrollView { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Always }, 0, 2);
        // The message depends on whether saving is allowed; the same label later shows validation
        // errors from Save.
        this.feedback = CatalogItemVisuals.Label(savingAvailable ? "Review the details before saving." : "Saving new classifications is pending the BackOffice connection update. Your item remains open.", 14, muted: true);
        this.body.Add(this.feedback, 0, 3);
        Grid bottom = new() { ColumnSpacing = 10 };
        bottom.ColumnDefinitions.Add(new(GridLength.Star));
        bottom.ColumnDefinitions.Add(new(GridLength.Star));
        bottom.ColumnDefinitions.Add(new(GridLength.Star));
        // The task returned by Keyboard is discarded, so the click handler does not wait for the
        // dialog to close.
        bottom.Add(CatalogItemVisuals.Button("Keyboard", () => _ = Keyboard(), "neutral"));
        bottom.Add(CatalogItemVisuals.Button("Cancel", () => Finish(null), "red"), 1, 0);
        Button save = CatalogItemVisuals.Button("Save " + definition.Title.ToLowerInvariant(), () => Save());
        save.IsEnabled = savingAvailable;
        bottom.Add(save, 2, 0);
        this.body.Add(bottom, 0, 4);

        // Recomputes the column count whenever the body is resized; the call after SetCard covers
        // the first layout.
        this.body.SizeChanged += (_, _) => Reflow();
        SetCard(this.body, 960, 780);
        Reflow();
    }

    /// <summary>
    /// Describes one input. Kind selects the control (text, integer, number, date, flag or choice),
    /// and Min, Max and Scale apply only to numeric kinds during Save.
    /// </summary>
    private sealed record Field(string Key, string Title, string Kind = "text", bool Required = false, int Length = 25, decimal Min = 0, decimal Max = 9999999999.99m, int Scale = 2, string Initial = "", string[]? Options = null, bool ReadOnly = false);
    private static Field Name(int length) => new("name", "Description *", Required: true, Length: length);
    /// <summary>
    /// Numeric fields are always required. An integer field gets scale 0, so any fractional input
    /// fails the rounding check in Save.
    /// </summary>
    private static Field N(string key, string title, bool integer = false, decimal min = 0, decimal max = 9999999999.99m, int scale = 2, string initial = "0") => new(key, title, integer ? "integer" : "number", true, 24, min, max, integer ? 0 : scale, initial);
    private static Field Flag(string key, string title) => new(key, title, "flag");
    /// <summary>
    /// Time fields are plain required text fields that start as "00:00:00"; Save upper-cases them
    /// like other text.
    /// </summary>
    private static Field Time(string key, string title, int length) => new(key, title, Required: true, Length: length, Initial: "00:00:00");
    private static Field Choice(string key, string title, params string[] options) => new(key, title, "choice", true, Options: options);
    /// <summary>
    /// Builds the group's field views right away and registers them in groups; they are not
    /// attached to the grid until Reflow runs.
    /// </summary>
    private void Group(VerticalStackLayout form, string title, params Field[] specs)
    {
        VerticalStackLayout group = new() { Spacing = 12 };
        group.Add(CatalogItemVisuals.Label(title, 18, true));
        Grid fields = new() { RowSpacing = 12, ColumnSpacing = 14 };
        this.groups.Add((fields, specs.Select(BuildField).ToArray()));
        group.Add(fields);
        form.Add(CatalogItemVisuals.Card(group));
    }

    /// <summary>
    /// Flags and choices write into values directly and are never placed in entries, so Save does
    /// not read them again. Other kinds become an Entry registered in entries.
    /// </summary>
    private View BuildField(Field spec)
    {
        VerticalStackLayout stack = new() { Spacing = 6 };
        stack.Add(CatalogItemVisuals.Label(spec.Title, 13, true, true));
        if (spec.Kind == "flag")
        {
            this.values[spec.Key] = false;
            CheckBox toggle = new() { Color = CatalogItemVisuals.Accent };
            // Each check or uncheck overwrites the stored bool, so the value always matches the
            // checkbox.
            toggle.CheckedChanged += (_, _) => this.values[spec.Key] = toggle.IsChecked;
            SemanticProperties.SetDescription(toggle, spec.Title);
            stack.Add(toggle);
        }
        else if (spec.Kind == "choice")
        {
            string?[] codes = spec.Options!;
            this.values[spec.Key] = "";
            Picker choice = new() { ItemsSource = (System.Collections.IList?)codes, Title = "Choose", TextColor = CatalogItemVisuals.Ink, TitleColor = CatalogItemVisuals.Muted, FontSize = 16, HeightRequest = 49 };
            // Stores the 1-based position as a string: choosing "NET 30", the second option,
            // stores "2". With no selection the value is an empty string, which the vendor check
            // in Save rejects.
            choice.SelectedIndexChanged += (_, _) => this.values[spec.Key] = choice.SelectedIndex < 0 ? "" : (choice.SelectedIndex + 1).ToString(CultureInfo.InvariantCulture);
            stack.Add(CatalogItemVisuals.Card(choice, new Thickness(10, 0)));
        }
        else
        {
            Entry input = new()
            {
                Text = spec.Initial,
                MaxLength = spec.Length,
                IsReadOnly = spec.ReadOnly,
                Keyboard = spec.Kind is "integer" or "number" ? Microsoft.Maui.Keyboard.Numeric : Microsoft.Maui.Keyboard.Default
            };
            input.Focused += (_, _) => this.focused = input;
            SemanticProperties.SetDescription(input, spec.Title);
            // Field is a record, so the spec is used as a dictionary key by value equality.
            this.entries[spec] = input;
            stack.Add(CatalogItemVisuals.Input(input));
        }
        return stack;
    }

    /// <summary>
    /// Rebuilds each group's grid when its child count or column count differs from the target.
    /// </summary>
    private void Reflow()
    {
        const double minimum = 650;
        // A width of zero or less means layout has not happened yet, and two columns are used.
        // Only a measured width under 650 switches to one column.
        int columns = this.body.Width > 0 && this.body.Width < minimum ? 1 : 2;
        foreach ((Grid grid, View[] specs) in this.groups)
        {
            // Skips grids that are already laid out with the right number of columns, so repeated
            // size changes do not clear and re-add views that are already in place.
            if (grid.Children.Count == specs.Length && grid.ColumnDefinitions.Count == columns)
                continue;
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (int c = 0; c < columns; c++)
                grid.ColumnDefinitions.Add(new(GridLength.Star));
            for (int index = 0; index < specs.Length; index++)
            {
                // Starts a new row whenever the index wraps. For example, five fields in two
                // columns take three rows, and the fifth field (index 4) goes to column 0, row 2.
                if (index % columns == 0)
                    grid.RowDefinitions.Add(new(GridLength.Auto));
                grid.Add(specs[index], index % columns, index / columns);
            }
        }
    }
    /// <summary>
    /// Validates every entry first and writes the result only if all checks pass. The first failing
    /// check throws, and its message is shown in feedback while the form stays open.
    /// </summary>
    private void Save()
    {
        if (!this.savingAvailable || this.closing)
            return;
        try
        {
            foreach ((Field spec, Entry input) in this.entries)
            {
                // Null text counts as empty, and surrounding whitespace is removed before the
                // required check and parsing.
                string text = (input.Text ?? "").Trim();
                if (spec.Required && text.Length == 0)
                    throw new ArgumentException(spec.Title + " is required.");
                if (spec.Kind is "number" or "integer")
                {
                    // A comma is accepted as the decimal separator. A value is rejected if it
                    // falls outside Min and Max or if rounding to Scale changes it; for example,
                    // 12.345 with scale 2 rounds to 12.35 and fails.
                    if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal number) || number < spec.Min || number > spec.Max || decimal.Round(number, spec.Scale) != number)
                        throw new ArgumentException(spec.Title + " is out of range or has too many decimal places.");
                    this.values[spec.Key] = number;
                }
                else if (spec.Kind == "date")
                {
                    if (text.Length > 0 && !DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        throw new ArgumentException(spec.Title + " must use YYYY-MM-DD.");
                    this.values[spec.Key] = text;
                }
                else this.values[spec.Key] = text.ToUpperInvariant();
            }
            // Pickers are not part of entries, so the vendor choices are checked here by their
            // stored strings.
            if (definition.Field == "VENDOR" && new[] { "vendor_type", "status", "terms" }.Any(x => this.values[x] is not string value || value.Length == 0))
                throw new ArgumentException("Choose the vendor type, status and terms.");
            if (definition.Field == "MIX")
            {
                // By this point the Mix & Match numeric fields have been stored as decimals, so
                // the casts hold. For quantity 3 and regular price 2.00 the limit is 6.00, and an
                // offer of 6.50 is rejected.
                if ((decimal)this.values["offer_price"]! > (decimal)this.values["quantity"]! * (decimal)this.values["regular_price"]!)
                    throw new ArgumentException("The offer exceeds the regular total for this quantity.");
                string start = this.values["start_date"] as string ?? "", end = this.values["end_date"] as string ?? "";
                // Dates have already been checked as yyyy-MM-dd, a format whose ordinal string
                // order matches calendar order, so a plain string comparison works.
                if (start.Length > 0 && end.Length > 0 && string.CompareOrdinal(start, end) > 0)
                    throw new ArgumentException("The ending date must follow the starting date.");
            }
            // Passes a copy, so the caller's result does not change if the form's own dictionary
            // is touched later.
            Finish(new Dictionary<string, object?>(this.values, StringComparer.Ordinal));
        }
        catch (Exception exception)
        {
            this.feedback.Text = UserFacingMessages.Text(exception.Message);
        }
    }
    private async Task Keyboard()
    {
        // Falls back to the first editable entry when nothing has had focus yet. If no entry
        // qualifies, the method returns without opening a dialog.
        Entry entry = this.focused ?? this.entries.Values.FirstOrDefault(x => !x.IsReadOnly) ?? null!;
        if (entry is null) return;
        // The prompt takes the target entry's length limit, keyboard type and current text; a null
        // answer means the prompt was cancelled and the entry is left unchanged.
        PosInputDialog prompt = new("Enter value", "", "Apply", "Cancel", "", entry.MaxLength, entry.Keyboard, entry.Text ?? "");
        await ShowChildDialogAsync(prompt);
        string? value = await prompt.Answer;
        if (value is not null) entry.Text = value;
    }
    /// <summary>
    /// Dismisses the modal before completing Answer, so the caller resumes only after the view has
    /// closed.
    /// </summary>
    private async Task Finish(IReadOnlyDictionary<string, object?>? result)
    {
        if (this.closing) return;
        this.closing = true;
        await DismissAsync();
        this.answer.TrySetResult(result);
    }
    /// <summary>
    /// Covers closes that do not go through Finish by completing Answer with null, unless Finish
    /// has already claimed it.
    /// </summary>
    protected override void OnClosed() { if (!this.closing) { this.closing = true; this.answer.TrySetResult(null); } }
}
