/*
 * Collects a caller's name, US phone number and call language, then asks a local support service
 * to place a callback. A per-user named mutex allows only one panel at a time. The constructor
 * builds the layout and an on-screen keyboard, and Loaded runs InitializeAsync, which reads and
 * validates a protected draft file before it unlocks the inputs. SubmitAsync then does one of
 * three things: it checks or retries an existing case, it archives the draft to start over, or it
 * creates or revises a request. It writes the draft to disk around each service call. The flags
 * busy, closed and recoveryReady gate editing and submission. The mutex is released by Dispose, or
 * by the finally block of whichever task is still running.
 */
using System.Net;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.Remote;
using OblaRo.Support;
using System.IO;

namespace OblaRo.Wpf;

internal sealed class SupportRequestPanel : UserControl, IDisposable
{
    /// <summary>
    /// Invoked for every request rather than read once. The string constructor simply wraps a fixed
    /// path in a lambda.
    /// </summary>
    private readonly Func<string> service;
    /// <summary>
    /// Named mutex acquired in the constructor and held for the panel's lifetime; ReleaseOwner is
    /// the only place that releases it.
    /// </summary>
    private readonly Mutex owner;
    /// <summary>
    /// Cancelled by Dispose so pending service calls stop; disposed in ReleaseOwner together with
    /// the mutex.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBox name = Input("Name", 100);
    private readonly TextBox phone = Input("Phone", 32);
    private readonly ComboBox language = LanguageSelector();
    private readonly TextBlock feedback = Ui.Text("", 16, true, "Ink");
    private readonly Button send;
    private readonly Grid keyboard = new();
    /// <summary>
    /// Store name taken from the draft or from callback_config; while it is empty, a new draft
    /// first fetches it through LoadStoreAsync.
    /// </summary>
    private string store = "";
    /// <summary>
    /// The text box the on-screen keys type into; it starts as the name box and changes through
    /// SelectInput.
    /// </summary>
    private TextBox active;
    private CallbackDraft? draft;
    /// <summary>
    /// Starts true so the send button stays disabled until InitializeAsync finishes. Dispose also
    /// reads it to decide whether the running task must release the mutex.
    /// </summary>
    private bool busy = true;
    /// <summary>
    /// closed is set once by Dispose and never cleared; lower switches the name keyboard to
    /// lowercase letters.
    /// </summary>
    private bool closed, lower;
    /// <summary>
    /// newRequestAllowed means the stored case reached call_complete, call_failed or
    /// callback_expired. recoveryReady means the draft file was read and validated. ownerReleased
    /// makes ReleaseOwner run only once.
    /// </summary>
    private bool newRequestAllowed, recoveryReady, ownerReleased;
    /// <summary>
    /// formattingPhone stops the TextChanged reformat while SetPhone writes. restoredDraft marks a
    /// draft loaded from disk that has not yet been compared with what the user typed.
    /// </summary>
    private bool formattingPhone, restoredDraft;
    /// <summary>
    /// History copies are written beside this file under the same name plus the request id, a
    /// random GUID and ".history".
    /// </summary>
    private static string DraftPath => Path.Combine(SupportClient.Root, "callback.protected");

    public event Action? CloseRequested;
    public event Action<string>? Completed;

    public SupportRequestPanel(string serviceExecutable) : this(() => serviceExecutable) { }

    public SupportRequestPanel(Func<string> serviceExecutable)
    {
        service = serviceExecutable ?? throw new ArgumentNullException(nameof(serviceExecutable));
        using var identity = WindowsIdentity.GetCurrent();
        // The mutex name includes the current user's SID and the Local prefix, so it is scoped to
        // this user within the current session.
        owner = new Mutex(true, @"Local\OblaRo.Support." + identity.User!.Value, out bool ownsRequestWindow);
        // If another instance holds the mutex, the handle is disposed before throwing, so a second
        // panel is never constructed.
        if (!ownsRequestWindow) { owner.Dispose(); throw new InvalidOperationException("An existing support window is open."); }
        active = name;
        PosGrid root = Ui.Grid("*,54", "*", 0, 9);
        root.Margin = new Thickness(18);
        PosGrid form = Ui.Grid("Auto,Auto,Auto,*,Auto,Auto", "*", 0, 9);
        StackPanel heading = new();
        heading.Children.Add(Ui.Text("Request support call", 28, true));
        heading.Children.Add(Ui.Text("Enter your name and number. Support will call you.", 16, false, "Muted"));
        Ui.Put(form, heading, 0, 0);
        PosGrid fieldArea = Ui.Grid("Auto,48,Auto,48", "*", 0, 4);
        Ui.Put(fieldArea, Ui.Text("Name", 15), 0, 0); Ui.Put(fieldArea, name, 1, 0);
        Ui.Put(fieldArea, Ui.Text("Phone · United States · 10 digits", 15), 2, 0); Ui.Put(fieldArea, phone, 3, 0);
        Ui.Put(form, fieldArea, 1, 0);
        PosGrid languageArea = Ui.Grid("Auto,44", "*", 0, 4);
        Ui.Put(languageArea, Ui.Text("Call language / Idioma", 15), 0, 0); Ui.Put(languageArea, language, 1, 0);
        Ui.Put(form, languageArea, 2, 0);
        // Row 3 of the form is the only star row, so the keyboard absorbs any spare height.
        keyboard.MinHeight = 160; Ui.Put(form, keyboard, 3, 0);
        TextBlock consent = Ui.Text("By tapping Call me, you request an automated support call and agree to audio recording for technical support.", 14);
        Ui.Put(form, consent, 4, 0);
        // The Polite live setting lets screen readers announce changes to the feedback text
        // without interrupting.
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        Ui.Put(form, new ScrollViewer { Content = feedback, MinHeight = 42, MaxHeight = 96, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 5, 0);
        ScrollViewer formViewport = new()
        {
            Content = form,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            PanningMode = PanningMode.VerticalOnly
        };
        // Keeps the form at least as tall as the viewport so the keyboard row fills the visible
        // space, while the form still scrolls when its content is taller. The 0.5 tolerance skips
        // reassignments that would only retrigger layout.
        formViewport.SizeChanged += (_, e) =>
        {
            double height = e.NewSize.Height;
            if (double.IsFinite(height) && height >= 0 && Math.Abs(form.MinHeight - height) > 0.5)
                form.MinHeight = height;
        };
        Ui.Put(root, formViewport, 0, 0);
        PosGrid actions = Ui.Grid("*", "*,*", 10, -1);
        Ui.Put(actions, Ui.Button("Close", () => CloseRequested?.Invoke(), "red"), 0, 0);
        // The task is discarded on purpose; SubmitAsync catches its own exceptions and resets
        // state in finally.
        send = Ui.Button("Call me", () => _ = SubmitAsync(), "green");
        // Inputs enables the button once InitializeAsync has finished and recoveryReady is set.
        send.IsEnabled = false;
        Ui.Put(actions, send, 0, 1);
        Ui.Put(root, actions, 1, 0);
        Content = root;
        // Touch and mouse preview handlers switch the keyboard as soon as a box is tapped, before
        // focus moves; SelectInput ignores repeats.
        name.GotKeyboardFocus += (_, _) => SelectInput(name);
        phone.GotKeyboardFocus += (_, _) => SelectInput(phone);
        name.PreviewTouchDown += (_, _) => SelectInput(name);
        phone.PreviewTouchDown += (_, _) => SelectInput(phone);
        name.PreviewMouseDown += (_, _) => SelectInput(name);
        phone.PreviewMouseDown += (_, _) => SelectInput(phone);
        // Reformats any text change that did not come through SetPhone, which the formattingPhone
        // flag suppresses.
        phone.TextChanged += (_, _) => FormatPhone();
        phone.PreviewTextInput += (_, e) =>
        {
            // Only input made up entirely of digits reaches EditPhone. Handled is set in every
            // case, so the TextBox never inserts typed text on its own.
            if (e.Text.All(static c => c is >= '0' and <= '9'))
                EditPhone(e.Text);
            e.Handled = true;
        };
        phone.PreviewKeyDown += (_, e) =>
        {
            // Only unmodified Backspace and Delete are intercepted, with Delete sent as a forward
            // delete. Arrows and shortcuts fall through to the TextBox.
            if (Keyboard.Modifiers != ModifierKeys.None || e.Key is not (Key.Back or Key.Delete))
                return;
            EditPhone(null, e.Key == Key.Delete);
            e.Handled = true;
        };
        DataObject.AddPastingHandler(phone, (_, e) =>
        {
            string? text = e.DataObject.GetData(DataFormats.UnicodeText, true) as string
                ?? e.DataObject.GetData(DataFormats.Text, true) as string;
            // Pasted text must contain only ASCII digits and common phone punctuation or
            // whitespace. For example, "(555) 123-4567" is passed unchanged to EditPhone, while
            // "555-ABC" is dropped. The paste command is always cancelled, so raw text is never
            // inserted.
            if (text != null && text.All(static c =>
                char.IsAsciiDigit(c) || c is ' ' or '+' or '-' or '.' or '(' or ')' or '\t' or '\r' or '\n'))
                EditPhone(text);
            e.CancelCommand();
        });
        BuildKeyboard();
        Loaded += async (_, _) =>
        {
            // Initialization runs once the control is loaded. Focus moves to the name box only if
            // Dispose has not run during the read.
            await InitializeAsync();
            if (!closed)
                name.Focus();
        };
    }

    /// <summary>
    /// Brushes are resource references so the box follows theme changes. MaxLength is also enforced
    /// by Edit for on-screen typing.
    /// </summary>
    private static TextBox Input(string caption, int limit)
    {
        TextBox input = new()
        {
            FontFamily = Ui.OriginalFont, FontSize = 23, MaxLength = limit, Padding = new(10, 5, 10, 5),
            VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new(1)
        };
        input.SetResourceReference(BackgroundProperty, "Background");
        input.SetResourceReference(ForegroundProperty, "Ink");
        input.SetResourceReference(BorderBrushProperty, "Edge");
        input.SetResourceReference(TextBox.CaretBrushProperty, "Ink");
        AutomationProperties.SetName(input, caption);
        return input;
    }

    private static ComboBox LanguageSelector()
    {
        // Offers exactly two choices, English and Español, and preselects "es". The style is
        // parsed from XAML at run time and themed through dynamic resources. Items are at least 44
        // units tall for touch, and the closed box shows the selected item's Caption.
        ComboBox selector = new()
        {
            FontFamily = Ui.OriginalFont,
            FontSize = 20,
            IsEditable = false,
            ItemsSource = new[] { new LanguageChoice("en", "English"), new LanguageChoice("es", "Español") },
            DisplayMemberPath = nameof(LanguageChoice.Caption),
            SelectedValuePath = nameof(LanguageChoice.Value),
            SelectedValue = "es"
        };
        AutomationProperties.SetName(selector, "Call language / Idioma");
        AutomationProperties.SetHelpText(selector, "Choose English or Español for your support call.");
        selector.Style = (Style)System.Windows.Markup.XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
       xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox">
  <Setter Property="Foreground" Value="{DynamicResource Ink}"/>
  <Setter Property="Background" Value="{DynamicResource Panel}"/>
  <Setter Property="BorderBrush" Value="{DynamicResource Edge}"/>
  <Setter Property="ItemContainerStyle"><Setter.Value><Style TargetType="ComboBoxItem">
    <Setter Property="Foreground" Value="{DynamicResource Ink}"/>
    <Setter Property="Background" Value="{DynamicResource Panel}"/>
    <Setter Property="MinHeight" Value="44"/><Setter Property="Padding" Value="12,9"/>
    <Setter Property="HorizontalContentAlignment" Value="Stretch"/>
    <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBoxItem">
      <Border Background="{TemplateBinding Background}" Padding="{TemplateBinding Padding}" CornerRadius="4">
        <ContentPresenter VerticalAlignment="Center" TextElement.Foreground="{TemplateBinding Foreground}"/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property="IsHighlighted" Value="True"><Setter Property="Background" Value="{DynamicResource Selection}"/><Setter Property="Foreground" Value="{DynamicResource SelectionInk}"/></Trigger>
        <Trigger Property="IsSelected" Value="True"><Setter Property="Background" Value="{DynamicResource Selection}"/><Setter Property="Foreground" Value="{DynamicResource SelectionInk}"/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style></Setter.Value></Setter>
  <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBox">
    <Grid>
      <ToggleButton Focusable="False" ClickMode="Press" IsChecked="{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}">
        <ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border CornerRadius="6" BorderThickness="1" BorderBrush="{DynamicResource Edge}" Background="{DynamicResource Panel}"/></ControlTemplate></ToggleButton.Template>
      </ToggleButton>
      <Border x:Name="FocusEdge" BorderBrush="{DynamicResource Accent}" BorderThickness="0" CornerRadius="6" IsHitTestVisible="False"/>
      <ContentPresenter Margin="12,0,38,0" VerticalAlignment="Center" IsHitTestVisible="False" TextElement.Foreground="{TemplateBinding Foreground}" Content="{Binding SelectedItem.Caption,RelativeSource={RelativeSource TemplatedParent}}"/>
      <Path Data="M 1,1 L 6,6 L 11,1" Stroke="{DynamicResource Ink}" StrokeThickness="2" StrokeStartLineCap="Round" StrokeEndLineCap="Round" StrokeLineJoin="Round" Width="12" Height="7" Stretch="None" Margin="0,0,14,0" HorizontalAlignment="Right" VerticalAlignment="Center" IsHitTestVisible="False"/>
      <Popup x:Name="PART_Popup" Placement="Bottom" IsOpen="{TemplateBinding IsDropDownOpen}" AllowsTransparency="True" Focusable="False">
        <Border MinWidth="{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}" MaxHeight="160" Background="{DynamicResource Panel}" BorderBrush="{DynamicResource Edge}" BorderThickness="1" CornerRadius="6" Padding="3">
          <ScrollViewer CanContentScroll="True" VerticalScrollBarVisibility="Auto"><ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained"/></ScrollViewer>
        </Border>
      </Popup>
    </Grid>
    <ControlTemplate.Triggers>
      <Trigger Property="IsKeyboardFocusWithin" Value="True"><Setter TargetName="FocusEdge" Property="BorderThickness" Value="2"/></Trigger>
      <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.6"/></Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate></Setter.Value></Setter>
</Style>
""");
        return selector;
    }
    /// <summary>
    /// The keyboard is rebuilt only when the target box actually changes.
    /// </summary>
    private void SelectInput(TextBox input) { if (active == input) return; active = input; BuildKeyboard(); }

    private void BuildKeyboard()
    {
        // The keyboard always has four equal rows. The name layout leaves its fourth row empty and
        // fills it with shift, space and delete.
        keyboard.Children.Clear(); keyboard.RowDefinitions.Clear();
        for (int i = 0; i < 4; i++) keyboard.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // A space in a row string marks a blank cell. For example, " 0⌫" leaves column 0 empty,
        // puts 0 in column 1 and backspace in column 2.
        string[] rows = active == phone ? new[] { "123", "456", "789", " 0⌫" }
            : new[] { "QWERTYUIOP", "ASDFGHJKLÑ", "ZXCVBNM'-", "" };
        for (int row = 0; row < rows.Length; row++)
        {
            string values = rows[row];
            // The column count equals the row length, with a minimum of 1, so the empty fourth
            // name row still yields the valid spec "*".
            PosGrid line = Ui.Grid("*", string.Join(",", Enumerable.Repeat("*", Math.Max(1, values.Length))), 5);
            line.Margin = new(0, 0, 0, 5);
            for (int column = 0; column < values.Length; column++)
            {
                if (values[column] == ' ') continue;
                // Lowercase applies only to the name keyboard; phone digits are unaffected.
                string value = lower && active == name ? values[column].ToString().ToLowerInvariant() : values[column].ToString();
                // The backspace glyph maps to null, which Edit and EditPhone treat as delete. Each
                // lambda captures its own value.
                Button key = Ui.Button(value, () => Edit(value == "⌫" ? null : value), "slate");
                // Keys cannot take focus, so tapping one leaves focus and the selection in the
                // active text box.
                key.Focusable = false;
                Ui.Put(line, key, 0, column);
            }
            if (row == 3 && active == name)
            {
                // The space bar gets three times the width of shift and delete.
                line = Ui.Grid("*", "*,3*,*", 5);
                line.Margin = new(0, 0, 0, 5);
                // The caption shows the case the key switches to, and toggling rebuilds the whole
                // keyboard.
                Button shift = Ui.Button(lower ? "ABC" : "abc", () => { lower = !lower; BuildKeyboard(); }, "slate", null, 16);
                shift.Focusable = false;
                Button space = Ui.Button("Space", () => Edit(" "), "slate", null, 16);
                space.Focusable = false;
                Button delete = Ui.Button("Delete", () => Edit(null), "slate", null, 16);
                delete.Focusable = false;
                Ui.Put(line, shift, 0, 0); Ui.Put(line, space, 0, 1); Ui.Put(line, delete, 0, 2);
            }
            Grid.SetRow(line, row); keyboard.Children.Add(line);
        }
    }

    private void Edit(string? value)
    {
        // Ignored after Dispose, before the draft is validated, or while the box is read-only.
        if (closed || !recoveryReady || active.IsReadOnly) return;
        // Phone edits go through EditPhone so the phone display rules apply.
        if (active == phone) { EditPhone(value); return; }
        int start = active.SelectionStart, length = active.SelectionLength;
        // Null deletes the selection, or the character before the caret when nothing is selected.
        // For example, with "Ana", the caret at 3 and no selection, start becomes 2 and length 1,
        // leaving "An" with the caret at 2.
        if (value == null && length == 0 && start > 0) { start--; length = 1; }
        string text = active.Text.Remove(start, length).Insert(start, value ?? "");
        // Text that would exceed MaxLength is rejected whole and leaves the box unchanged.
        if (text.Length > active.MaxLength) return;
        active.Text = text; active.Select(start + (value?.Length ?? 0), 0); active.Focus();
    }

    private void FormatPhone()
    {
        // Assigning Text inside SetPhone raises TextChanged again; this guard stops that
        // recursion.
        if (formattingPhone) return;
        SetPhone(SupportPhoneDisplay.Reformat(phone.Text, phone.SelectionStart, phone.SelectionLength));
    }

    private void EditPhone(string? value, bool forward = false)
    {
        // forward is true only for the Delete key, so SupportPhoneDisplay.Edit can tell it apart
        // from Backspace.
        if (closed || !recoveryReady || phone.IsReadOnly) return;
        SetPhone(SupportPhoneDisplay.Edit(
            phone.Text,
            phone.SelectionStart,
            phone.SelectionLength,
            value,
            forward));
        phone.Focus();
    }

    private void SetPhone(SupportPhoneDisplay.Selection value)
    {
        formattingPhone = true;
        try
        {
            // Text is assigned only when it differs, which avoids an extra TextChanged. The
            // finally block resets the flag even if Select throws.
            if (phone.Text != value.Text) phone.Text = value.Text;
            phone.Select(value.Start, value.Length);
        }
        finally { formattingPhone = false; }
    }

    private void Inputs()
    {
        // Name and phone become read-only only from recoveryReady. The language selector, keyboard
        // and send button also respect closed, and send respects busy.
        name.IsReadOnly = phone.IsReadOnly = !recoveryReady;
        language.IsEnabled = recoveryReady && !closed;
        keyboard.IsEnabled = recoveryReady && !closed;
        send.IsEnabled = !busy && !closed && recoveryReady;
    }
    /// <summary>
    /// Every request carries the lifetime token, so Dispose cancels it.
    /// </summary>
    private Task<SupportLocalResponse> Request(SupportLocalRequest request) => SupportClient.SendAsync(request, lifetime.Token, serverExecutable: service());

    private async Task InitializeAsync()
    {
        try
        {
            // The file is read on the thread pool. A null result means there is no stored request.
            CallbackDraft? recovered = await Task.Run(() => RemoteProtectedFile.Read<CallbackDraft>(DraftPath));
            draft = recovered;
            // A draft needs a GUID request id, a non-blank name, recorded audio consent and, if
            // present, a GUID case id. Otherwise the throw leaves recoveryReady false, so the
            // panel stays read-only.
            if (draft != null && (!SupportProtocol.IsGuid(draft.RequestId) || string.IsNullOrWhiteSpace(draft.Name) ||
                                  !draft.AudioConsent || (draft.CaseId != null && !SupportProtocol.IsGuid(draft.CaseId))))
                throw new InvalidDataException("Invalid original callback identity.");
            if (draft != null) draft = draft with { Language = SupportCallbackLanguage.Normalize(draft.Language), PendingLanguage = draft.PendingLanguage == null ? null : SupportCallbackLanguage.Normalize(draft.PendingLanguage) };
            recoveryReady = true;
            // If Dispose ran during the read, the early return still passes through finally, which
            // releases the mutex that Dispose left held.
            if (closed) return;
            if (draft != null)
            {
                restoredDraft = true;
                store = draft.StoreName;
                // A restored draft in a terminal state allows a new request on the next submit.
                newRequestAllowed = draft.State is "call_complete" or "call_failed" or "callback_expired";
                feedback.Text = "Enter your name and phone for this request. Previous requests remain in support cases.";
            }
        }
        catch (Exception error)
        {
            // Only the message is shown; inputs remain locked because recoveryReady was never set.
            Report("Support is unavailable. Close this panel to continue working.", "callback_draft_unavailable", error);
        }
        finally
        {
            busy = false;
            if (!closed) { ReadyCaption(); Inputs(); }
            else ReleaseOwner();
        }
    }

    private async Task LoadStoreAsync()
    {
        // Fails with a gateway exception when the service is not ok or returns no store name.
        SupportLocalResponse result = await Request(new SupportLocalRequest("callback_config"));
        if (!result.ok || string.IsNullOrWhiteSpace(result.storeName)) throw Failure(result);
        store = result.storeName;
    }

    private async Task<SupportLocalResponse> RequestCallback(SupportLocalRequest request)
    {
        // The executable is resolved once, so the capability check and the request go to the same
        // service.
        string executable = service();
        // English calls need a service that reports languageSelectionSupported; Spanish requests
        // skip this check.
        if (SupportCallbackLanguage.Normalize(request.language) == "en")
        {
            SupportLocalResponse capability = await SupportClient.SendAsync(new SupportLocalRequest("callback_config"), lifetime.Token, serverExecutable: executable);
            if (!capability.ok) throw Failure(capability);
            if (!capability.languageSelectionSupported) throw new SupportGatewayException(null, "SUPPORT_LANGUAGE_UPDATE_REQUIRED");
        }
        return await SupportClient.SendAsync(request, lifetime.Token, serverExecutable: executable);
    }

    private async Task CheckExistingAsync()
    {
        // Callers must ensure draft and its CaseId are set; SubmitAsync calls this only after
        // checking CaseId.
        SupportLocalResponse result = await Request(new SupportLocalRequest("case_status", caseId: draft!.CaseId));
        if (!result.ok) throw Failure(result);
        draft = draft with { State = result.state };
        // The new state is written to disk before newRequestAllowed and the feedback text are
        // updated.
        await Task.Run(() => RemoteProtectedFile.Write(DraftPath, draft));
        newRequestAllowed = result.state is "call_complete" or "call_failed" or "callback_expired";
        if (!closed) feedback.Text = SupportCallbackFeedback.Status(result.state, draft.Phone);
    }

    private void Caption(string value)
    {
        // The visible text changes only when the button content is a StackPanel holding a
        // TextBlock. The automation name is always updated.
        if (send.Content is StackPanel panel && panel.Children.OfType<TextBlock>().FirstOrDefault() is { } text) text.Text = value;
        AutomationProperties.SetName(send, value);
    }
    private void ReadyCaption() =>
        Caption(restoredDraft ? "Call me" : newRequestAllowed ? "New request" : draft?.CaseId == null ? "Call me" : draft.State == "configuration_required" ? "Retry" : "Check status");

    private async Task SubmitAsync()
    {
        // busy is set before the first await, so a second tap during a send returns here.
        if (busy || closed || !recoveryReady) return;
        busy = true;
        Inputs();
        Caption("Sending…");
        feedback.Text = "Sending your support request…";
        try
        {
            // The phone is normalized from the digits shown in the box; the name is trimmed before
            // the blank check.
            bool validPhone = SupportPhoneNumber.TryNormalize(SupportPhoneDisplay.Digits(phone.Text), out string callbackPhone);
            string customerName = name.Text.Trim();
            string callbackLanguage = SupportCallbackLanguage.Normalize(language.SelectedValue as string);
            // Returning here still runs finally, which clears busy and restores the caption.
            if (string.IsNullOrWhiteSpace(customerName) || !validPhone)
            {
                feedback.Text = "Enter your name and a 10-digit US phone number.";
                return;
            }
            // Yielding lets "Sending…" render before any file work, and the cancellation check
            // then stops the submit if Dispose ran meanwhile.
            await Dispatcher.Yield(DispatcherPriority.Background);
            lifetime.Token.ThrowIfCancellationRequested();
            // A restored draft from a different requester is moved to history and a fresh request
            // starts. Pending values take precedence in the comparison. The store is cleared so
            // LoadStoreAsync fetches it again.
            if (restoredDraft && draft != null &&
                !SupportCallbackRequestIdentity.SameRequester(draft.PendingName ?? draft.Name, draft.PendingPhone ?? draft.Phone, customerName, callbackPhone))
            {
                await Task.Run(() => File.Move(DraftPath, DraftPath + "." + draft.RequestId + "." + Guid.NewGuid().ToString("N") + ".history"));
                draft = null;
                newRequestAllowed = false;
                store = "";
            }
            restoredDraft = false;
            // A finished case is moved to history so this submit creates a new request; the store
            // name is kept.
            if (newRequestAllowed)
            {
                await Task.Run(() => File.Move(DraftPath, DraftPath + "." + draft!.RequestId + "." + Guid.NewGuid().ToString("N") + ".history"));
                draft = null; newRequestAllowed = false;
            }
            // Any difference from the confirmed values, or pending values left by an earlier
            // unaccepted revision, makes this a revise.
            bool edited = draft != null && (customerName != draft.Name || callbackPhone != draft.Phone || callbackLanguage != SupportCallbackLanguage.Normalize(draft.Language) || draft.PendingName != null || draft.PendingPhone != null || draft.PendingLanguage != null);
            // An unchanged existing case is never recreated; it is retried first if it needs
            // configuration, then its status is checked.
            if (draft?.CaseId != null && !edited)
            {
                Caption("Checking…");
                feedback.Text = "Checking your original support request…";
                if (draft.State == "configuration_required")
                {
                    SupportLocalResponse retried = await Request(new SupportLocalRequest("case_retry", caseId: draft.CaseId));
                    if (!retried.ok) throw Failure(retried);
                }
                await CheckExistingAsync();
                return;
            }
            if (draft == null)
            {
                if (string.IsNullOrWhiteSpace(store)) await LoadStoreAsync();
                Guid requestId = Guid.NewGuid();
                // The draft is written with an "unconfirmed" state and an empty issue before the
                // service is contacted, so the request id is on disk first.
                CallbackDraft original = new(requestId.ToString(), customerName, callbackPhone, "", store, true, null, "unconfirmed", null, null, callbackLanguage);
                await Task.Run(() => RemoteProtectedFile.Write(DraftPath, original));
                draft = original;
            }
            if (edited)
            {
                CallbackDraft original = draft;
                // The current file is copied rather than moved, so the draft stays in place while
                // the pending edits are added to it.
                await Task.Run(() => File.Copy(DraftPath, DraftPath + "." + original.RequestId + "." + Guid.NewGuid().ToString("N") + ".history"));
                draft = draft with { PendingName = customerName, PendingPhone = callbackPhone, PendingLanguage = callbackLanguage };
                await Task.Run(() => RemoteProtectedFile.Write(DraftPath, draft));
            }
            // Pending values take precedence over confirmed ones in everything sent.
            string requestLanguage = SupportCallbackLanguage.Normalize(draft.PendingLanguage ?? draft.Language);
            SupportLocalResponse result = await RequestCallback(new SupportLocalRequest(
                edited ? "revise" : "create", name: draft.PendingName ?? draft.Name, phone: draft.PendingPhone ?? draft.Phone,
                issue: draft.Issue, requestId: draft.RequestId, consented: true, storeName: draft.StoreName,
                audioConsent: draft.AudioConsent) { language = requestLanguage });
            // The case id must be a GUID even for failures; otherwise nothing is saved before the
            // throw.
            if (!SupportProtocol.IsGuid(result.caseId)) throw Failure(result);
            // A case id that differs from the stored one aborts without writing the draft.
            if (draft.CaseId != null && draft.CaseId != result.caseId)
                throw new InvalidDataException("Original support case changed.");
            if (!result.ok || !result.detailsAccepted)
            {
                // The case id and state are saved, but the pending fields are kept so the same
                // edits are sent again next time.
                draft = draft with { CaseId = result.caseId, State = result.state };
                await Task.Run(() => RemoteProtectedFile.Write(DraftPath, draft));
                newRequestAllowed = result.state is "call_complete" or "call_failed" or "callback_expired";
                throw Failure(result);
            }
            // On success, the pending values become the confirmed ones and the pending fields are
            // cleared.
            draft = draft with { CaseId = result.caseId, State = result.state, Name = draft.PendingName ?? draft.Name, Phone = draft.PendingPhone ?? draft.Phone, Language = SupportCallbackLanguage.Normalize(draft.PendingLanguage ?? draft.Language), PendingName = null, PendingPhone = null, PendingLanguage = null };
            await Task.Run(() => RemoteProtectedFile.Write(DraftPath, draft));
            newRequestAllowed = result.state is "call_complete" or "call_failed" or "callback_expired";
            if (!closed)
            {
                feedback.Text = SupportCallbackFeedback.Status(result.state, draft.Phone);
                // Completed is raised with the status text only while the panel is still open.
                Completed?.Invoke(feedback.Text);
            }
        }
        catch (Exception error) { Report(Message(error), "callback_request_unconfirmed", error); }
        finally
        {
            // Clears busy in every outcome. If Dispose ran during the send, this block releases
            // the mutex instead of updating the UI.
            busy = false;
            if (!closed) { ReadyCaption(); Inputs(); }
            else ReleaseOwner();
        }
    }

    private static Exception Failure(SupportLocalResponse result) =>
        new SupportGatewayException(result.httpStatus is >= 100 and <= 599 ? (HttpStatusCode)result.httpStatus : null, SupportCallbackFeedback.SafeCode(result.code) ?? "SUPPORT_UNAVAILABLE");

    /// <summary>
    /// Known gateway codes map to specific guidance. Any other error gets the generic text, which
    /// says whether the request is kept depending on whether a draft exists.
    /// </summary>
    private string Message(Exception error) => error is SupportGatewayException gateway ? gateway.Code switch
    {
        "SUPPORT_LANGUAGE_UPDATE_REQUIRED" => "English support calls require an updated support component. Your request is kept. Choose Español or update the support component before trying English again." + SupportCallbackFeedback.Diagnostic(gateway),
        "DEVICE_APPROVAL_REQUIRED" or "DEVICE_TOKEN_INVALID" or "DEVICE_TOKEN_REQUIRED" =>
            "This computer is not ready for support calls. Your details are editable; checkout remains available." + SupportCallbackFeedback.Diagnostic(gateway),
        "US_PHONE_REQUIRED" => "Enter a valid 10-digit United States phone number." + SupportCallbackFeedback.Diagnostic(gateway),
        "CALLBACK_ALREADY_STARTED" => "The original call has already started. Your edited details are kept for the next request. Check status before requesting another call." + SupportCallbackFeedback.Diagnostic(gateway),
        "SUPPORT_CASE_ACTIVE" => "This computer already has a support call in progress. Your edited details are kept." + SupportCallbackFeedback.Diagnostic(gateway),
        "SUPPORT_CALLBACK_LIMIT" => "The daily callback limit has been reached. Your details remain editable." + SupportCallbackFeedback.Diagnostic(gateway),
        _ => "Could not connect to OblaRo support. Please try again later. " + (draft == null ? "Your details remain editable." : "Your request is kept.") + SupportCallbackFeedback.Diagnostic(gateway)
    } : "Could not connect to OblaRo support. Please try again later. " +
        (draft == null ? "Your details remain editable." : "Your request is kept.") + SupportCallbackFeedback.Diagnostic(error as SupportGatewayException);

    private void Report(string message, string outcome, Exception error)
    {
        // The event is reported to the support service and to the local recovery log, using the
        // sanitized gateway code or else the exception type name.
        SupportClient.Event(draft?.CaseId, outcome, error);
        LocalRecoveryEvents.Record("support.callback", outcome + "; code=" + (SupportCallbackFeedback.SafeCode((error as SupportGatewayException)?.Code) ?? error.GetType().Name), requestId: draft?.RequestId, error: error);
        if (!closed) feedback.Text = message;
    }
    private void ReleaseOwner()
    {
        if (ownerReleased) return;
        ownerReleased = true;
        // A mutex is owned by the thread that acquired it. Both callers run on the panel's
        // dispatcher thread, because awaits here resume on the WPF synchronization context.
        owner.ReleaseMutex();
        owner.Dispose();
        lifetime.Dispose();
    }

    public void Dispose()
    {
        // A second Dispose does nothing. Cancelling lifetime ends pending service calls.
        if (closed) return; closed = true; lifetime.Cancel();
        // Keep the single-instance owner until an in-flight read/create/move finishes.
        if (!busy) ReleaseOwner();
    }
    /// <summary>
    /// The Value goes to SelectedValue and the Caption is shown in the list.
    /// </summary>
    private sealed record LanguageChoice(string Value, string Caption);
    /// <summary>
    /// The draft as persisted on disk. Pending fields hold edits the service has not yet accepted,
    /// and State starts as "unconfirmed" until a service reply sets it.
    /// </summary>
    private sealed record CallbackDraft(string RequestId, string Name, string Phone, string Issue,
        string StoreName, bool AudioConsent, string? CaseId = null, string State = "unconfirmed",
        string? PendingName = null, string? PendingPhone = null, string? Language = null, string? PendingLanguage = null);
}
