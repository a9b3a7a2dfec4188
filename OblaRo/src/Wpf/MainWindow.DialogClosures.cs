/*
 * Holds the state objects behind MainWindow's dialogs, keypads and panel handlers; each one keeps
 * the controls and flags of one open view, and its methods are wired to buttons, keys and window
 * events. Dialogs that return a value complete a TaskCompletionSource through TrySetResult, so
 * only the first answer counts. Save, Accept and Choose answer before closing, and the Closed
 * handlers answer null or false so an awaiting caller is released however the dialog ends. Busy,
 * saving and sending flags block re-entry while work is awaited. Closed or finished flags make the
 * code after each await skip UI updates once the dialog is gone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Remote;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
	private sealed partial class CatalogRelationEditor
	{
		/// <summary>
		/// Builds one of three relation records from the entries boxes, chosen by kind; the entries
		/// order must match each record's constructor arguments. Any kind other than Promotions or
		/// Vendors is built as a modifier.
		/// </summary>
		internal void Save()
		{
			try
			{
				object relation;
				switch (kind)
				{
					case CatalogItemRelationKind.Promotions:
						relation = CatalogItemRelationRules.Normalize(new CatalogItemPromotion(entries[0].Text, entries[1].Text, entries[2].Text, ParseRelationNumber(entries[3].Text), ParseRelationAmount(entries[4].Text), ParseRelationAmount(entries[5].Text)));
						break;
					case CatalogItemRelationKind.Vendors:
						relation = CatalogItemRelationRules.Normalize(new CatalogItemVendor(ParseRelationNumber(entries[0].Text), entries[1].Text, entries[2].Text, ParseRelationAmount(entries[3].Text), entries[4].Text, ParseRelationAmount(entries[5].Text)));
						break;
					default:
						relation = CatalogItemRelationRules.Normalize(new CatalogItemModifier(ParseRelationNumber(entries[0].Text), entries[1].Text));
						break;
				}
				// Set the result before closing: Closed answers null, and TrySetResult keeps the
				// first answer. If Normalize or parsing throws, the editor stays open and
				// shows the message.
				answer.TrySetResult(relation);
				close();
			}
			catch (Exception error)
			{
				message.Text = UserFacingMessages.Text(error.Message);
			}
		}

		/// <summary>
		/// Closes first and then answers null; if closing has already raised Closed, that answer
		/// stands and this call is ignored.
		/// </summary>
		internal void Cancel()
		{
			close();
			answer.TrySetResult(null);
		}

		/// <summary>
		/// Answers null for any close that no Save answered first; after a Save the first answer is
		/// kept.
		/// </summary>
		internal void Closed()
		{
			answer.TrySetResult(null);
		}
	}

	private sealed class PaymentHandlers
	{
		public PaymentPanel payment;
		public MainWindow owner;

		/// <summary>
		/// A Customer Screen request or result still pending from an earlier attempt means the
		/// payment is not sent: checkout is cleared and the user returns. Only when neither is
		/// pending does PreparePayment run with the entered digits.
		/// </summary>
		internal void Submit(string digits)
		{
			if (owner._paymentCustomerRequest is not null || owner._paymentCustomerResult is not null)
			{
				owner.ClearPaymentCustomerCheckout();
				owner.ReturnFromPayment("Payment was not sent · Choose Cash, Credit or Debit again for a new Customer Screen confirmation.");
				return;
			}
			owner.PreparePayment(payment, digits, null, null);
		}

		/// <summary>
		/// Only Jalrera reviews open history; other providers do nothing. ReturnToPayment is passed
		/// as the way back so the history view returns to this same panel.
		/// </summary>
		internal void ReviewTerminalPayment(TerminalPaymentReview target)
		{
			if (target.Provider == TerminalPaymentProvider.Jalrera)
			{
				owner.ShowJalreraHistory(target.EcrReference, ReturnToPayment, target);
			}
		}

		/// <summary>
		/// Locks the owner, shows this same panel instance again and focuses it so keys reach the
		/// panel.
		/// </summary>
		internal void ReturnToPayment()
		{
			owner.Lock();
			owner.Present(payment);
			payment.Focus();
		}
	}

	private sealed class CartHandlers
	{
		public MainWindow owner;
		public PosGrid cart;
		public Image watermark;
		public Border headerCorner;

		/// <summary>
		/// Acts only when the grid's selection is a PreviewLine; the captured row is voided through
		/// the owner's sale command runner.
		/// </summary>
		internal void VoidSelectedLine()
		{
			if (((Selector)owner._cartGrid).SelectedItem is PreviewLine row)
			{
				owner.RunSaleCommand(() => owner._cart.VoidAsync(row), true, false);
			}
		}

		/// <summary>
		/// When the installation enables the customer button, this key opens customer selection;
		/// otherwise, including when _original is null, it repeats an item.
		/// </summary>
		internal void CustomerOrRepeat()
		{
			if (owner._original?.Installation.CustomerButton ?? false)
			{
				owner.ShowCustomerSelection();
				return;
			}
			owner.RepeatItem();
		}

		internal void SelectPrevious()
		{
			// -1 moves the selection up one line; SelectNext passes +1.
			owner.SelectLine(-1);
		}

		internal void SelectNext()
		{
			owner.SelectLine(1);
		}

		internal void ResizeWatermark(object sender, SizeChangedEventArgs e)
		{
			// Uses the smallest of 70% of width, 80% of height and 360, but at least 1. A 400x300
			// cart gives min(280, 240, 360) = 240; a 600x600 cart gives 360.
			double size = Math.Max(1d, Math.Min(Math.Min(cart.ActualWidth * 0.7, cart.ActualHeight * 0.8), 360d));
			watermark.Width = watermark.Height = size;
		}

		/// <summary>
		/// Binds the header corner's width and visibility to the grid's vertical scroll bar so the
		/// corner matches the bar. Nothing is bound if there is no ScrollViewer or its template has
		/// no part named PART_VerticalScrollBar.
		/// </summary>
		internal void BindHeaderCorner(object sender, RoutedEventArgs e)
		{
			ScrollViewer viewer = FindCartScrollViewer(owner._cartGrid);
			if (viewer?.Template.FindName("PART_VerticalScrollBar", viewer) is ScrollBar bar)
			{
				headerCorner.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = bar });
				headerCorner.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = bar });
			}
		}
	}

	private sealed class AppearanceDialog
	{
		public bool saving;
		public Action close;
		public bool closed;
		public OriginalPosSession original;
		public MainWindow owner;
		public AppearancePanel panel;

		/// <summary>
		/// Ignored while a save is running, so the panel stays until the write finishes.
		/// </summary>
		internal void Cancel()
		{
			if (!saving)
			{
				close();
			}
		}

		/// <summary>
		/// Does nothing after close, during another save, or when the owner's session is no longer
		/// the one this dialog opened with. The write runs on the thread pool; stored then tells
		/// whether a later error came before or after the write.
		/// </summary>
		internal async void Save(AppearancePanelSelection selection)
		{
			if (closed || saving || original != owner._original)
			{
				return;
			}
			saving = true;
			bool stored = false;
			panel.SetBusy(true);
			try
			{
				AppearancePanelSelection validated = PracticeAppearanceStore.Validate(selection);
				await Task.Run(() => PracticeAppearanceStore.SaveForNextStart(original.Identity, validated));
				stored = true;
				// Checked again after the await, because the dialog, the session or the whole
				// window may have closed meanwhile.
				if (closed || original != owner._original || owner._closing)
				{
					return;
				}
				close();
				owner.Notice("Appearance saved. Close OblaRo completely and reopen it to apply the change.");
			}
			catch (Exception error)
			{
				// An error after the write still reports that the appearance was saved. Before the
				// write, ArgumentException and InvalidDataException messages are shown as they
				// are, and any other error gets the generic text.
				if (!closed)
				{
					string text;
					if (stored)
					{
						text = "Appearance was saved. Close OblaRo completely and reopen it to apply the change.";
					}
					else
					{
						text = error is ArgumentException || error is InvalidDataException ? error.Message : "Appearance saving could not be confirmed. Reopen Appearance before trying again.";
					}
					panel.ReportError(text);
				}
			}
			finally
			{
				// Runs on early returns too, so Cancel and Escape work again; the busy state is
				// reset only while the panel is open.
				saving = false;
				if (!closed)
				{
					panel.SetBusy(false);
				}
			}
		}

		internal void ResizeToWindow(object sender, SizeChangedEventArgs e)
		{
			// Panel height is window height minus 100, kept within 320–900: 800 gives 700, 1200
			// gives 900, 350 gives 320.
			panel.Height = Math.Max(320d, Math.Min(900d, owner.ActualHeight - 100d));
		}

		internal void Closed()
		{
			// Lets a pending Save skip its UI work; unhooking the resize handler stops the window
			// from resizing a closed panel.
			closed = true;
			owner.SizeChanged -= ResizeToWindow;
		}

		internal void KeyDown(object sender, KeyEventArgs e)
		{
			// Escape closes only when no save is running; marking it handled keeps it from other
			// handlers.
			if (e.Key == Key.Escape && !saving)
			{
				e.Handled = true;
				close();
			}
		}
	}

	private sealed class AuthorizationPad
	{
		public bool busy;
		public bool finished;
		public LoginCodeBuffer buffer;
		public PosGrid keys;
		public ProgressBar progress;
		public TextBlock feedback;
		public TextBlock code;
		public CancellationTokenSource lifetime;
		public Func<string, CancellationToken, Task<bool>> authorize;
		public TaskCompletionSource<bool> answer;
		public MainWindow owner;

		/// <summary>
		/// Ignored while busy, after close, or with an empty code. The entered code is copied, and
		/// the buffer and mask are cleared before the await, so nothing stays on screen during the
		/// check.
		/// </summary>
		internal async void Submit()
		{
			if (busy || finished || buffer.Text.Length == 0)
			{
				return;
			}
			busy = true;
			keys.IsEnabled = false;
			progress.Visibility = Visibility.Visible;
			feedback.Text = "Checking authorized access…";
			string entered = buffer.Text;
			buffer.Clear();
			code.Text = "";
			try
			{
				// The linked source ends on the 12 second timeout or when Closed cancels lifetime;
				// if authorize observes the token, either case arrives as
				// OperationCanceledException.
				using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
				{
					timeout.CancelAfter(TimeSpan.FromSeconds(12));
					bool accepted = await authorize(entered, timeout.Token);
					entered = "";
					// When the pad closed during the check, the outcome is dropped; Closed has
					// already answered false.
					if (finished)
					{
						return;
					}
					if (accepted)
					{
						// Answers true before closing the utility, so the false from Closed is
						// then ignored.
						answer.TrySetResult(true);
						owner._closeUtility?.Invoke();
						return;
					}
					feedback.Text = "Access denied. Check the authorization key.";
				}
			}
			catch (OperationCanceledException)
			{
				if (!finished)
				{
					feedback.Text = "Authorization was not confirmed. Try again.";
				}
			}
			catch (Exception)
			{
				if (!finished)
				{
					feedback.Text = "Cannot verify authorization. Check the original connection.";
				}
			}
			finally
			{
				// Runs after success too, so the keys are re-enabled and the copied code is
				// cleared on every path.
				busy = false;
				entered = "";
				keys.IsEnabled = true;
				progress.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// CLS empties the buffer, ⌫ sends 127 to the buffer as a backspace, and any other label is
		/// fed to it one char at a time. The mask then shows one ● per buffered char, and old
		/// feedback is cleared.
		/// </summary>
		internal void Press(string key)
		{
			if (busy || finished)
			{
				return;
			}
			if (key == "CLS")
			{
				buffer.Clear();
			}
			else if (key == "⌫")
			{
				buffer.KeyPress(127);
			}
			else
			{
				foreach (char c in key)
				{
					buffer.KeyPress(c);
				}
			}
			code.Text = new string('●', buffer.Text.Length);
			feedback.Text = "";
		}

		internal void ClearCode()
		{
			Press("CLS");
		}

		/// <summary>
		/// Maps Enter, Back, Delete and the top-row and numpad digits; Key.NumPad7 - Key.NumPad0 =
		/// 7 gives "7". Other keys return unhandled.
		/// </summary>
		internal void KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				Submit();
			}
			else if (e.Key == Key.Back)
			{
				Press("⌫");
			}
			else if (e.Key == Key.Delete)
			{
				Press("CLS");
			}
			else if (e.Key >= Key.D0 && e.Key <= Key.D9)
			{
				Press((e.Key - Key.D0).ToString());
			}
			else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
			{
				Press((e.Key - Key.NumPad0).ToString());
			}
			else
			{
				return;
			}
			e.Handled = true;
		}

		/// <summary>
		/// Setting finished first makes an in-flight Submit drop its outcome. The code is then
		/// wiped, the pending authorize is cancelled, and false is answered.
		/// </summary>
		internal void Closed()
		{
			finished = true;
			buffer.Clear();
			code.Text = "";
			lifetime.Cancel();
			answer.TrySetResult(false);
		}

		/// <summary>
		/// Disposes lifetime once the answer completes, whatever the result.
		/// </summary>
		internal async Task<bool> WaitAsync()
		{
			try
			{
				return await answer.Task;
			}
			finally
			{
				lifetime.Dispose();
			}
		}
	}

	private sealed class AuthorizationKey
	{
		public string key;
		public AuthorizationPad pad;

		internal void Press()
		{
			pad.Press(key);
		}
	}

	private sealed class CustomerSearchDialog
	{
		public bool compact;
		public MainWindow owner;
		public TextBox query;
		public Button search;
		public Button toggle;
		public PosGrid keyboard;
		public bool busy;
		public bool closed;
		public Button choose;
		public PracticeCustomerSearch result;
		public ListBox list;
		public TextBlock message;
		public CancellationTokenSource lifetime;
		public TaskCompletionSource<CustomerChoice> answer;
		public Action close;
		public PosGrid body;

		internal double BodyHeight()
		{
			// Window height minus a margin, clamped. Compact uses height minus 120 within 500–620
			// (700 gives 580). Normal uses height minus 100 within 320–720 (900 gives 720).
			return Math.Max(compact ? 500 : 320, Math.Min(compact ? 620 : 720, owner.ActualHeight - (compact ? 120 : 100)));
		}

		internal void UpdateButtons()
		{
			bool enabled = !busy && !closed;
			toggle.IsEnabled = keyboard.IsEnabled = enabled;
			search.IsEnabled = enabled;
			query.IsEnabled = enabled;
			// Choose is enabled only with a current result and a selected item whose Tag is a
			// PosCustomer.
			choose.IsEnabled = !busy && !closed && result is not null && list.SelectedItem is ListBoxItem selected && selected.Tag is PosCustomer;
		}

		internal async Task SearchAsync()
		{
			if (busy || closed)
			{
				return;
			}
			// Earlier results are cleared before searching, so a customer from a stale list cannot
			// be chosen. An empty trimmed query only shows a prompt.
			string text = query.Text.Trim();
			list.SelectedItem = null;
			list.Items.Clear();
			result = null;
			if (text.Length == 0)
			{
				message.Text = "Enter a name and press Search.";
				UpdateButtons();
				query.Focus();
				return;
			}
			busy = true;
			UpdateButtons();
			Ui.SetWorking(search, true);
			message.Text = "Searching…";
			try
			{
				PracticeCustomerSearch found = await owner._cart.FindCustomersAsync(text, lifetime.Token);
				// Closed cancels lifetime, but a result that arrives anyway after close is dropped
				// here.
				if (closed)
				{
					return;
				}
				result = found;
				foreach (PosCustomer customer in found.Customers)
				{
					StackPanel content = new StackPanel { Margin = new Thickness(compact ? 10 : 14) };
					content.Children.Add(Ui.Text(customer.Name, compact ? 18 : 21, true, "Ink"));
					TextBlock details = Ui.Text($"#{customer.Id}  ·  {customer.Address}  ·  Discount {customer.DiscountPercent.ToString("0.##", CultureInfo.InvariantCulture)}%", compact ? 13 : 16, false, "Muted");
					details.Margin = new Thickness(0, compact ? 3 : 6, 0, 0);
					content.Children.Add(details);
					Border frame = new Border
					{
						Child = content,
						Background = Ui.Brush("#102A3E"),
						BorderBrush = Ui.Brush("#36546D"),
						BorderThickness = new Thickness(1),
						CornerRadius = new CornerRadius(9),
						Margin = new Thickness(0, 0, 0, 6)
					};
					ListBoxItem item = new ListBoxItem { Tag = customer, Content = frame, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
					item.Selected += (_, _) => frame.Background = Ui.Brush("#24587C");
					item.Unselected += (_, _) => frame.Background = Ui.Brush("#102A3E");
					list.Items.Add(item);
				}
				// Count text: 0 gives "No matches found.", 80 or more gives the refine hint, and 3
				// gives "3 match(es) · Select one to continue."
				message.Text = found.Customers.Count == 0 ? "No matches found." : found.Customers.Count >= 80 ? "80 or more matches · Refine the search if needed." : found.Customers.Count.ToString() + " match(es) · Select one to continue.";
				if (list.Items.Count > 0)
				{
					list.ScrollIntoView(list.Items[0]);
				}
			}
			catch (OperationCanceledException)
			{
				if (!closed)
				{
					message.Text = "The search timed out. Try again.";
				}
			}
			catch (Exception error)
			{
				if (!closed)
				{
					message.Text = UserFacingMessages.Text(error.Message);
				}
			}
			finally
			{
				// Clears busy on every path, but touches the controls only while the dialog is
				// open.
				busy = false;
				Ui.SetWorking(search, false);
				if (!closed)
				{
					UpdateButtons();
					query.Focus();
				}
			}
		}

		internal void Search()
		{
			// The task is discarded; SearchAsync catches its own errors.
			_ = SearchAsync();
		}

		internal void Choose()
		{
			// Answers before closing; if an answer already exists, TrySetResult fails and close is
			// skipped.
			if (!busy && result is not null && list.SelectedItem is ListBoxItem selected && selected.Tag is PosCustomer customer && answer.TrySetResult(new CustomerChoice(result, customer)))
			{
				close();
			}
		}

		internal void ToggleKeyboard()
		{
			keyboard.Visibility = keyboard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			query.Focus();
		}

		internal void CloseDialog()
		{
			close();
		}

		internal void Insert(string value)
		{
			// The 64-char cap counts the text after the selection is replaced: 60 chars with 2
			// selected plus "abc" gives 61, which is allowed. The new text replaces the selection
			// and the caret moves past it.
			if (busy || closed || query.Text.Length - query.SelectionLength + value.Length > 64)
			{
				return;
			}
			int start = query.SelectionStart;
			query.Text = query.Text.Remove(start, query.SelectionLength).Insert(start, value);
			query.Focus();
			query.Select(start + value.Length, 0);
		}

		internal void ClearQuery()
		{
			if (!busy)
			{
				query.Clear();
			}
		}

		internal void InsertSpace()
		{
			Insert(" ");
		}

		/// <summary>
		/// Deletes a selection, or else selects the char before the caret and deletes it through
		/// Insert, so the busy and closed guard applies.
		/// </summary>
		internal void Backspace()
		{
			if (query.SelectionLength > 0)
			{
				Insert("");
				return;
			}
			if (query.SelectionStart > 0)
			{
				int start = query.SelectionStart;
				query.Select(start - 1, 1);
				Insert("");
			}
		}

		internal void QueryChanged(object sender, TextChangedEventArgs e)
		{
			// Any edit discards the list and result, so Choose can't return a customer found by an
			// older query.
			if (closed)
			{
				return;
			}
			list.SelectedItem = null;
			list.Items.Clear();
			result = null;
			UpdateButtons();
		}

		internal void QueryKeyDown(object sender, KeyEventArgs e)
		{
			// Enter is always handled, but auto-repeats are ignored so one press starts one
			// search.
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				if (!e.IsRepeat)
				{
					_ = SearchAsync();
				}
			}
		}

		internal void SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateButtons();
		}

		internal void Resize(object sender, SizeChangedEventArgs e)
		{
			body.Height = BodyHeight();
			// Keyboard height is a share of the body height: 35% within 120–230 normally, 30%
			// within 145–180 in compact. A normal body of 500 gives 175.
			keyboard.Height = Math.Max(compact ? 145 : 120, Math.Min(compact ? 180 : 230, body.Height * (compact ? 0.3 : 0.35)));
		}

		internal void Closed()
		{
			// Marks the dialog closed, cancels a running search, unhooks resize and answers null
			// if nothing was chosen.
			closed = true;
			lifetime.Cancel();
			owner.SizeChanged -= Resize;
			answer.TrySetResult(null);
		}
	}

	private sealed class CustomerSearchKey
	{
		public string key;
		public CustomerSearchDialog dialog;

		internal void Press()
		{
			dialog.Insert(key);
		}
	}

	private sealed class AcceptedLine
	{
		public Guid accepted;

		/// <summary>
		/// Matches a preview line by its calculated LineId against the stored id.
		/// </summary>
		internal bool Matches(PreviewLine x)
		{
			return x.Calculated.LineId == accepted;
		}
	}

	private sealed class DescriptionDialog
	{
		public TaskCompletionSource<string> answer;
		public TextBox input;
		public TextBlock feedback;
		public Action close;

		internal void Insert(string text)
		{
			// Nothing is inserted after the answer exists, or if the text after replacing the
			// selection would pass 50 chars.
			if (answer.Task.IsCompleted || input.Text.Length - input.SelectionLength + text.Length > 50)
			{
				return;
			}
			int start = input.SelectionStart;
			input.Text = input.Text.Remove(start, input.SelectionLength).Insert(start, text);
			input.Focus();
			input.Select(start + text.Length, 0);
		}

		internal void ClearInput()
		{
			input.Clear();
			input.Focus();
		}

		internal void InsertSpace()
		{
			Insert(" ");
		}

		/// <summary>
		/// With a selection, deletes it through Insert; otherwise removes the char before the caret
		/// directly and puts the caret where it was.
		/// </summary>
		internal void Backspace()
		{
			if (input.SelectionLength > 0)
			{
				Insert("");
				return;
			}
			if (input.SelectionStart > 0)
			{
				int start = input.SelectionStart;
				input.Text = input.Text.Remove(start - 1, 1);
				input.Focus();
				input.Select(start - 1, 0);
			}
		}

		internal void Accept()
		{
			if (answer.Task.IsCompleted)
			{
				return;
			}
			// Trimmed and upper-cased with invariant rules, so " cola " becomes "COLA"; empty
			// input keeps the dialog open.
			string description = input.Text.Trim().ToUpperInvariant();
			if (description.Length == 0)
			{
				feedback.Text = "Enter an item description.";
				input.Focus();
				return;
			}
			answer.TrySetResult(description);
			close();
		}

		internal void Cancel()
		{
			close();
		}

		internal void KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				if (!e.IsRepeat)
				{
					Accept();
				}
			}
		}

		internal void Closed()
		{
			// Answers null when the dialog closes without an accepted description.
			answer.TrySetResult(null);
		}
	}

	private sealed class DescriptionKey
	{
		public string key;
		public DescriptionDialog dialog;

		internal void Press()
		{
			dialog.Insert(key);
		}
	}

	private sealed partial class HealthReportDialog
	{
		public Dictionary<string, HealthCard> views;
		public Action close;
		public bool busy;
		public bool closed;
		public bool sending;
		public Button refresh;
		public Button send;
		public SupportDeviceHealthReport report;
		public string reportHash;
		public bool reportAttempted;
		public TextBlock reportStatus;
		public MainWindow owner;
		public Button done;

		internal void FocusCard(string id)
		{
			// A null or unknown id is ignored.
			if (id != null && views.TryGetValue(id, out HealthCard card))
			{
				card.Frame.BringIntoView();
				card.Frame.Child?.Focus();
			}
		}

		internal void Close()
		{
			close();
		}

		internal async void Send()
		{
			// The report and its hash are captured first, so this attempt works on one fixed
			// report.
			if (closed || busy || sending || report is null)
			{
				return;
			}
			SupportDeviceHealthReport original = report;
			string hash = reportHash;
			// Only a first attempt is checked for age: readings observed more than 120000 ms ago
			// must be refreshed. A retry resends the same captured report, however old.
			if (!reportAttempted && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - original.observedAt > TimeSpan.FromMinutes(2).TotalMilliseconds)
			{
				reportStatus.Text = "These readings are more than two minutes old. Press Refresh before sending a current report.";
				return;
			}
			sending = true;
			send.IsEnabled = false;
			refresh.IsEnabled = false;
			// repeated picks the retry wording, which names the time the report was captured.
			bool repeated = reportAttempted;
			reportAttempted = true;
			reportStatus.Text = !repeated
				? "Sending the collected report to the registered local support service. No call or new device check is started."
				: "Checking the same captured report from " + DateTimeOffset.FromUnixTimeMilliseconds(original.observedAt).ToLocalTime().ToString("g") + ". No new readings or call are started.";
			try
			{
				SupportLocalResponse response = await SubmitSupportDeviceHealthAsync(original, hash, owner._lifetime.Token, null, null);
				if (!closed)
				{
					reportStatus.Text = SupportDeviceHealthFeedback(response);
				}
			}
			catch (Exception error)
			{
				// The failure is recorded as "unconfirmed" on the thread pool before the message
				// is shown.
				await Task.Run(() => RecordSupportDeviceHealthOutcome(original, "unconfirmed", error));
				if (!closed)
				{
					reportStatus.Text = "The report was not confirmed. This screen keeps the same report for another check; checkout is unchanged.";
				}
			}
			finally
			{
				// Clears sending on every path and re-enables both buttons only while the dialog
				// is open.
				sending = false;
				if (!closed)
				{
					send.IsEnabled = true;
					refresh.IsEnabled = true;
				}
			}
		}
	}
}
