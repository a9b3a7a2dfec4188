/*
 * Turns taps on an on-screen keypad into edits of a MAUI Entry. PosTextKeyboard builds rows of
 * PosButton keys for the current mode. Each key reads the Entry's text, cursor and selection,
 * passes them to the PosTextEditing functions and writes the returned PosTextEdit back through
 * Apply. PosTextEditing checks each inserted or sign-toggled result against the mode's character
 * rules and the length limit, and returns null to reject the keystroke, which leaves the Entry
 * unchanged.
 */
namespace OblaRo.App;

// The only edit transaction used by retail input surfaces. Cursor is between
// UTF-16 code units; selected text is replaced by Insert or removed by
// Backspace. Empty text is a valid state and navigation is never changed here.
internal readonly record struct PosTextEdit(string Text, int Cursor);

/// <summary>The character rules of an input surface (see PosTextEditing.Accepts).</summary>
internal enum PosKeyboardMode { Text, Numeric, Decimal, SignedDecimal, Invoice }

internal static class PosTextEditing
{
    /// <summary>
    /// Replaces the selected span at the clamped cursor with value and places the cursor after it.
    /// Example: "12.5" at cursor 2 with no selection and value "." gives "12..5". Decimal rejects
    /// the second point, so the result is null.
    /// </summary>
    public static PosTextEdit? Insert(string text, int cursor, int selection, string value, int maximum, PosKeyboardMode mode)
    {
        var start = Math.Clamp(cursor, 0, text.Length);
        var length = Math.Clamp(selection, 0, text.Length - start);
        var edited = text.Remove(start, length).Insert(start, value);
        return edited.Length <= maximum && Accepts(edited, mode) ? new(edited, start + value.Length) : null;
    }

    /// <summary>
    /// With no selection, deletes the code unit before the cursor, so "abc" at cursor 3 becomes
    /// "ab" at cursor 2. At cursor 0 with no selection, the text comes back unchanged.
    /// </summary>
    public static PosTextEdit Backspace(string text, int cursor, int selection)
    {
        var start = Math.Clamp(cursor, 0, text.Length);
        var length = Math.Clamp(selection, 0, text.Length - start);
        if (length == 0 && start > 0) { start--; length = 1; }
        return new(text.Remove(start, length), start);
    }

    /// <summary>
    /// Adds or removes a leading minus and moves the cursor with the text: "12" at cursor 2 becomes
    /// "-12" at cursor 3. Always validated as SignedDecimal, whatever the keyboard's mode.
    /// </summary>
    public static PosTextEdit? ToggleSign(string text, int cursor, int maximum)
    {
        var negative = text.StartsWith('-');
        var edited = negative ? text[1..] : "-" + text;
        return edited.Length <= maximum && Accepts(edited, PosKeyboardMode.SignedDecimal) ? new(edited, Math.Clamp(cursor + (negative ? -1 : 1), 0, edited.Length)) : null;
    }

    /// <summary>
    /// Text accepts anything. The other modes allow digits plus one leading '-' in SignedDecimal,
    /// one '-' anywhere in Invoice, and one ',' or '.' in Decimal and SignedDecimal. Numeric allows
    /// digits only, and empty text always passes.
    /// </summary>
    private static bool Accepts(string text, PosKeyboardMode mode)
    {
        if (mode == PosKeyboardMode.Text) return true;
        var point = false; var invoiceDash = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch is < '0' or > '9')
            {
                if (i == 0 && ch == '-' && mode == PosKeyboardMode.SignedDecimal) continue;
                if (ch == '-' && mode == PosKeyboardMode.Invoice && !invoiceDash) invoiceDash = true;
                else if ((ch == ',' || ch == '.') && mode is PosKeyboardMode.Decimal or PosKeyboardMode.SignedDecimal && !point) point = true;
                else return false;
            }
        }
        return true;
    }
}

internal sealed class PosTextKeyboard : VerticalStackLayout
{
    private Entry input;
    private PosKeyboardMode mode;
    private readonly Func<bool>? canEdit;
    private readonly Action? onEnter;
    private double rowHeight;
    private bool lowerCase, symbols;

    public PosTextKeyboard(Entry input, bool numericOnly = false, double rowHeight = 42, Func<bool>? canEdit = null, Action? onEnter = null)
        : this(input, numericOnly ? PosKeyboardMode.Numeric : PosKeyboardMode.Text, rowHeight, canEdit, onEnter) { }

    public PosTextKeyboard(Entry input, PosKeyboardMode mode, double rowHeight = 42, Func<bool>? canEdit = null, Action? onEnter = null)
    {
        this.input = input;
        this.mode = mode;
        this.rowHeight = rowHeight;
        this.canEdit = canEdit;
        this.onEnter = onEnter;
        Spacing = 5;
        Build();
    }

    public void SetInput(Entry input)
    {
        this.input = input;
    }
    /// <summary>
    /// Rebuilds only when the mode differs, because the key rows depend on it; with the same mode
    /// this only retargets the Entry.
    /// </summary>
    public void SetInput(Entry input, PosKeyboardMode mode)
    {
        this.input = input;
        if (this.mode == mode) return;
        this.mode = mode; lowerCase = symbols = false; Build();
    }

    public void SetRowHeight(double height)
    {
        if (Math.Abs(rowHeight - height) < .01) return;
        rowHeight = height;
        foreach (var row in Children.OfType<Grid>())
        {
            row.HeightRequest = height;
            foreach (var key in row.Children.OfType<PosButton>())
            {
                key.SetFontSize(KeySize(key.Caption));
                key.FitContentHeight(height);
            }
        }
    }

    // Keeps the simulated pad inside the same slot that the physical keyboard
    // leaves occupied, preserving the phone's fixed content/keyboard split.
    public void FitToHeight(double availableHeight)
    {
        if (!double.IsFinite(availableHeight) || availableHeight <= 0 || Children.Count == 0) return;
        Spacing = Math.Min(5, availableHeight / 24);
        // Every child is a row, so the height left after the gaps is split evenly. Example: 5 rows
        // in 240 units give spacing min(5, 10) = 5 and rows of (240 − 20) / 5 = 44.
        SetRowHeight(Math.Max(0, (availableHeight - Spacing * (Children.Count - 1)) / Children.Count));
    }

    private void Build()
    {
        Children.Clear();
        var numeric = mode != PosKeyboardMode.Text;
        // Numeric modes use a phone-style pad. Text mode shows letters or symbols depending on the
        // symbols toggle, and captions are lower-cased when the keys are built if lowerCase is
        // set.
        var rows = numeric ? new[] { "789", "456", "123", "0" }
            : symbols ? new[] { "1234567890", "!@#$%&*()=", "_+[]{}<>:;", "\\|~`?,\"-/" }
            : new[] { "1234567890", "QWERTYUIOP", "ASDFGHJKLÑ", "ZXCVBNM-.'/" };
        foreach (var row in rows)
        {
            var grid = new Grid
            {
                ColumnSpacing = 5,
                HeightRequest = rowHeight
            };
            foreach (var ch in row)
            {
                var text = lowerCase ? ch.ToString().ToLowerInvariant() : ch.ToString();
                // In Invoice mode the 0 key takes two star columns, against one for the '-' key
                // added beside it.
                Key(grid, text, "slate", () => Insert(text), mode == PosKeyboardMode.Invoice && row == "0" ? 2 : 1);
            }
            if (numeric && row == "0")
            {
                if (mode is PosKeyboardMode.Decimal or PosKeyboardMode.SignedDecimal) Key(grid, ".", "slate", () => Insert("."));
                if (mode == PosKeyboardMode.SignedDecimal) Key(grid, "+/−", "slate", ToggleSign);
                if (mode == PosKeyboardMode.Invoice) Key(grid, "-", "slate", () => Insert("-"));
            }
            Children.Add(grid);
        }
        var controls = new Grid
        {
            ColumnSpacing = 6,
            HeightRequest = rowHeight
        };
        Key(controls, "Clear", "red", () => Apply(new("", 0)), mode == PosKeyboardMode.Invoice ? 2 : 1);
        if (!numeric)
        {
            // The shift and symbol keys flip their flag and rebuild every row, because captions
            // are fixed when the keys are created.
            Key(controls, lowerCase ? "⇧ abc" : "⇧ ABC", "slate", () => { lowerCase = !lowerCase; Build(); });
            Key(controls, "Space", "slate", () => Insert(" "), 3);
            Key(controls, symbols ? "ABC" : "#+=", "slate", () => { symbols = !symbols; Build(); });
        }
        Key(controls, "Del", "purple", Backspace);
        // Enter rechecks Editable, so onEnter never runs for a read-only, disabled or locked
        // input.
        if (onEnter != null) Key(controls, "Enter", "green", () => { if (Editable) onEnter(); });
        Children.Add(controls);
    }

    private void Key(Grid row, string text, string tone, Action action, int width = 1)
    {
        var column = row.ColumnDefinitions.Count;
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(width, GridUnitType.Star)));
        var key = new PosButton(text, tone, fontSize: KeySize(text), clicked: action);
        key.FitContentHeight(rowHeight);
        row.Add(key, column, 0);
    }

    /// <summary>
    /// The mode picks a size for one-character or longer captions, then a cap from the row height
    /// applies. At row height 42 the cap is 34 / 1.55 ≈ 21.9, so text keys stay at 18 or 13. The
    /// cap never falls below 5.
    /// </summary>
    private double KeySize(string text) => Math.Min(mode == PosKeyboardMode.Invoice ? (text.Length > 1 ? 18 : 24) : (text.Length > 1 ? 13 : 18), Math.Max(5, (rowHeight - 8) / 1.55));
    private bool Editable => !input.IsReadOnly && input.IsEnabled && (canEdit?.Invoke() ?? true);

    private void Insert(string value)
    {
        if (Editable) Apply(PosTextEditing.Insert(input.Text ?? "", input.CursorPosition, input.SelectionLength, value, input.MaxLength, mode));
    }

    private void Backspace()
    {
        if (Editable) Apply(PosTextEditing.Backspace(input.Text ?? "", input.CursorPosition, input.SelectionLength));
    }

    private void ToggleSign()
    {
        if (Editable) Apply(PosTextEditing.ToggleSign(input.Text ?? "", input.CursorPosition, input.MaxLength));
    }

    private void Apply(PosTextEdit? edit)
    {
        // Rechecks Editable because Clear calls Apply directly, and ignores a null edit, which
        // means the keystroke was rejected.
        if (!Editable || edit is not { } value) return;
        var target = input;
        target.Text = value.Text;
        target.CursorPosition = Math.Min(value.Cursor, target.Text?.Length ?? 0);
        target.SelectionLength = 0;
        // MAUI reapplies caret state while the Entry handler finishes its text
        // update; restore focus once on the next platform turn.
        Dispatcher.Dispatch(() =>
        {
            // Skips focusing if the keyboard has been detached, another Entry has been attached
            // since, or editing was locked in the meantime.
            if (Handler == null || input != target || !Editable) return;
            target.Focus();
        });
    }
}
