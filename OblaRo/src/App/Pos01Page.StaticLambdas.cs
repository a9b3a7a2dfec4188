/*
 * Holds small helpers that Pos01Page passes as delegates, plus scope classes that hold state
 * shared by its fixture routines. The helpers pick fields or test conditions on detail lines,
 * tenders, serial inputs, menus, restaurant checks and the grid positions of views. Stubs for the
 * payment terminal, eWIC and balance inquiry throw instead of connecting. The scope classes keep
 * counters, check lists, folders and page references, which the caller must assign before it calls
 * methods that dereference them with the null-forgiving operator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
 private sealed partial class StaticLambdas
 {
  internal decimal SelectTaxValue4(DetailLine x)
  {
   return x.Taxvalue4;
  }
  internal decimal SelectTaxValue5(DetailLine x)
  {
   return x.Taxvalue5;
  }
  /// <summary>
  /// Truncates toward zero rather than rounding. For example, 12.349 becomes 1234.9, then 1234,
  /// then 12.34, and -1.239 becomes -1.23.
  /// </summary>
  internal decimal TruncateToCents(decimal x)
  {
   return decimal.Truncate(x * 100) / 100;
  }
  internal decimal SelectFoodStampValue(DetailLine x)
  {
   return x.Fsvalue;
  }
  internal decimal SelectWicValue(DetailLine x)
  {
   return x.Wicvalue;
  }
  /// <summary>
  /// Every kind except Cash passes, so Pin tenders count as non-cash here.
  /// </summary>
  internal bool IsNonCashTender(TenderEntry x)
  {
   return x.Kind != TenderKind.Cash;
  }
  internal bool IsWeightInput(PosSerialInput x)
  {
   return x.Role == PosSerialRole.Weight;
  }
  internal bool IsCashInput(PosSerialInput x)
  {
   return x.Role == PosSerialRole.Cash;
  }
  internal string SelectPortName(PosSerialInput x)
  {
   return x.Port.PortName;
  }
  internal string SelectGroupKey(IGrouping<string, PosSerialInput> x)
  {
   return x.Key;
  }
  /// <summary>
  /// Builds one mailbox per port group, with the flag true when any input in that group uses the
  /// Olympic protocol.
  /// </summary>
  internal PosSerialWeightMailbox CreateWeightMailbox(IGrouping<string, PosSerialInput> x)
  {
   return new PosSerialWeightMailbox(x.Any((PosSerialInput input) => input.Protocol == PosSerialProtocol.Olympic));
  }
  internal bool IsWeightInputForPorts(PosSerialInput x)
  {
   return x.Role == PosSerialRole.Weight;
  }
  internal bool IsWeightInputForReading(PosSerialInput x)
  {
   return x.Role == PosSerialRole.Weight;
  }
  internal void DoNothing()
  {
  }
  /// <summary>
  /// Ordinal comparison is case-sensitive, so a key such as "taxA" does not match.
  /// </summary>
  internal bool IsTaxEntry(KeyValuePair<string, (Label, Label)> x)
  {
   return x.Key.StartsWith("Tax", StringComparison.Ordinal);
  }
  internal (Label, Label) SelectLabels(KeyValuePair<string, (Label, Label)> x)
  {
   return x.Value;
  }
  /// <summary>
  /// decimal.Parse uses the current culture and throws on null or non-numeric label text.
  /// </summary>
  internal decimal ParseFirstLabel((Label, Label) x)
  {
   return decimal.Parse(x.Item1.Text);
  }
  internal decimal ParseSecondLabel((Label, Label) x)
  {
   return decimal.Parse(x.Item2.Text);
  }
  internal string SelectLabelText(Label x)
  {
   return x.Text;
  }
  /// <summary>
  /// The method is not async, so the exception is thrown at the call itself, before any task exists
  /// to await.
  /// </summary>
  internal Task<JalreraPaymentResponse?> RejectFixturePayment(decimal a, CancellationToken b, JalreraPaymentDialog c)
  {
  throw new Exception("Fixture must never authorize a real payment");
  }
  internal string SelectLabelTextForCheck(Label x)
  {
   return x.Text;
  }
  internal bool AlwaysTrue()
  {
   return true;
  }
  internal Task<bool> RejectFixtureEwic(CancellationToken a, EwicPaymentDialog b)
  {
  throw new Exception("Fixture must never authorize eWIC");
  }
  internal Task CompleteImmediately()
  {
   return Task.CompletedTask;
  }
  /// <summary>
  /// The check compares exact text, so any change to spacing or formatting in the label makes it
  /// fail.
  /// </summary>
  internal bool IsTotalFortyFour(Label x)
  {
   return x.Text == "Total $44.00";
  }
  internal bool IsEwicDueZero(Label x)
  {
   // The text has two spaces between "Due" and "$", and the comparison requires both.
   return x.Text == "eWIC Due  $0.00";
  }
  /// <summary>
  /// StartsWith(string) without a comparison argument is culture-sensitive.
  /// </summary>
  internal bool IsLayoutSetupArgument(string x)
  {
   return x.StartsWith("--layout-setup=");
  }
  internal void DoNothingOnLayout()
  {
  }
  /// <summary>
  /// Ids start at 1 and the fifth argument cycles through 0 to 9. For example, i = 23 gives id 24
  /// and 3. Parent is 0, so IsRootMenu accepts every synthetic menu.
  /// </summary>
  internal PosMenu CreateSyntheticMenu(string name, int i)
  {
   return new PosMenu(i + 1, name, "", 0, i % 10, 0, false, "", 0, false);
  }
  /// <summary>
  /// GetProperty throws when a property is missing, and GetInt32 or GetBoolean throw on the wrong
  /// JSON kind. A null Name becomes "", and HasCode true yields a code of "SYNTH" followed by the
  /// Id.
  /// </summary>
  internal PosMenu ReadMenuFromJson(JsonElement item)
  {
   return new PosMenu(item.GetProperty("Id").GetInt32(), item.GetProperty("Name").GetString() ?? "", item.GetProperty("HasCode").GetBoolean() ? "SYNTH" + item.GetProperty("Id").GetInt32() : "", item.GetProperty("Parent").GetInt32(), item.GetProperty("Color").GetInt32(), item.GetProperty("List").GetInt32(), item.GetProperty("Lottery").GetBoolean(), "", item.GetProperty("HeadPage").GetInt32(), false);
  }
  /// <summary>
  /// Excludes both Cash and Pin, unlike the predicates further down that exclude only Pin.
  /// </summary>
  internal bool IsNonCashNonPinTender(TenderKind x)
  {
   return x != TenderKind.Cash && x != TenderKind.Pin;
  }
  /// <summary>
  /// Only these two states count as open, and every other state returns false.
  /// </summary>
  internal bool IsPaymentPendingOrProcessing(JalreraPaymentOperation x)
  {
   return x.State == JalreraPaymentState.Pending || x.State == JalreraPaymentState.Processing;
  }
  /// <summary>
  /// The phase is spliced into the message. For example, "cancel" gives "PINPAD cancellation cancel
  /// failed".
  /// </summary>
  internal void RecordPinpadCancellationFailure(string phase, Exception error)
  {
   UiDiagnostics.Record("PINPAD cancellation " + phase + " failed", null, null, error);
  }
  /// <summary>
  /// Three spaces separate the description from the dollar sign.
  /// </summary>
  internal string FormatTenderLine(TenderEntry x)
  {
   return x.Description + "   $" + Pos01Page.N(x.Amount, "0.00");
  }
  /// <summary>
  /// Grid.GetRow returns the property default of 0 for views with no row set, so row-zero tests
  /// below also match such views.
  /// </summary>
  internal bool IsSaleGridInRowOne(Grid x)
  {
   return Grid.GetRow(x) == 1;
  }
  internal bool IsSaleViewInRowZero(View x)
  {
   return Grid.GetRow(x) == 0;
  }
  internal bool IsSaleViewInRowTwo(View x)
  {
   return Grid.GetRow(x) == 2;
  }
  internal bool IsSaleGridInColumnZero(Grid x)
  {
   return Grid.GetColumn(x) == 0;
  }
  internal bool IsSalePanelInRowOne(Grid x)
  {
   return Grid.GetRow(x) == 1;
  }
  internal bool IsSalePanelInColumnZero(Grid x)
  {
   return Grid.GetColumn(x) == 0;
  }
  internal bool IsRootMenu(PosMenu x)
  {
   return x.Parent == 0;
  }
  internal bool IsAlaCarteFolder(PosMenu x)
  {
   return x.AlaCarteFolder;
  }
  internal int SelectMenuId(PosMenu x)
  {
   return x.Id;
  }
  /// <summary>
  /// Top-level lines carry Guid.Empty as their parent, and any other value marks a modifier.
  /// </summary>
  internal bool IsModifierLine(DetailLine x)
  {
   return x.ModifierParentId != Guid.Empty;
  }
  internal Guid SelectModifierRootId(DetailLine x)
  {
   return x.ModifierRootId;
  }
  internal int SelectItemId(DetailLine x)
  {
   return x.Id;
  }
  /// <summary>
  /// Same test as IsActiveLine and the other active-line predicates, in a different operand order.
  /// Draft lines (Borrador not 0) and lines removed by edit are excluded.
  /// </summary>
  internal bool IsKeptActiveLine(DetailLine x)
  {
   return !x.ModifierRemovedByEdit && x.Borrador == 0;
  }
  internal long SelectRetainedAt(KeyValuePair<Guid, RestaurantCheckItems> x)
  {
   return x.Value.RetainedAt;
  }
  /// <summary>
  /// The key is widened to Guid?, so a selection that finds nothing can yield null rather than
  /// Guid.Empty.
  /// </summary>
  internal Guid? SelectCheckKey(KeyValuePair<Guid, RestaurantCheckItems> x)
  {
   return x.Key;
  }
  internal string SelectTableId(RestaurantTable table)
  {
   return table.Id;
  }
  internal bool IsActiveLine(DetailLine x)
  {
   return x.Borrador == 0 && !x.ModifierRemovedByEdit;
  }
  internal bool IsNotRemovedByEdit(DetailLine x)
  {
   return !x.ModifierRemovedByEdit;
  }
  internal bool IsNotDraft(DetailLine x)
  {
   return x.Borrador == 0;
  }
  internal int SelectGuest(DetailLine x)
  {
   return x.RestaurantGuest;
  }
  internal et<string, string> CreateAreaOption(RestaurantArea x)
  {
   return new et<string, string>(x.Id, x.Name);
  }
  internal int SelectPageNumber(RestaurantProductPage x)
  {
   return x.Page;
  }
  internal int SelectLineGuest(DetailLine line)
  {
   return line.RestaurantGuest;
  }
  /// <summary>
  /// Guest 0 is labelled "Host" and any other number n gives "Guest n". For example, 3 gives "Guest
  /// 3".
  /// </summary>
  internal (string Label, int Guest) CreateGuestOption(int guest)
  {
   return (guest == 0 ? "Host" : "Guest " + guest, guest);
  }
  internal string SelectGuestLabel((string Label, int Guest) option)
  {
   return option.Item1;
  }
  internal IEnumerable<PosProduct> SelectPageProducts(RestaurantProductPage x)
  {
   return x.Products;
  }
  internal IEnumerable<PosProduct> SelectPageProductsForSearch(RestaurantProductPage x)
  {
   return x.Products;
  }
  internal bool IsActiveLineForGuests(DetailLine x)
  {
   return x.Borrador == 0 && !x.ModifierRemovedByEdit;
  }
  internal int SelectGuestForGuests(DetailLine x)
  {
   return x.RestaurantGuest;
  }
  internal bool IsActiveLineForCheck(DetailLine line)
  {
   return line.Borrador == 0 && !line.ModifierRemovedByEdit;
  }
  internal bool IsNotDraftForTotals(DetailLine x)
  {
   return x.Borrador == 0;
  }
  internal bool IsNotDraftForCount(DetailLine x)
  {
   return x.Borrador == 0;
  }
  internal string SelectCheckName(RestaurantCheckSummary check)
  {
   return check.Restaurant.CheckName;
  }
  internal bool IsNotDraftForSplit(DetailLine x)
  {
   return x.Borrador == 0;
  }
  internal bool IsNotDraftForPayment(DetailLine x)
  {
   return x.Borrador == 0;
  }
  /// <summary>
  /// The ninth flag is true for a partial payment: not paid and PaidAmount above zero. For example,
  /// 5.00 paid with Paid false gives true. The last flag is true whenever cash and card amounts due
  /// differ.
  /// </summary>
  internal fg<int, string, string, string, string, string, bool, bool, bool, bool> CreatePaymentTicketRow(RestaurantPaymentTicket x)
  {
   return new fg<int, string, string, string, string, string, bool, bool, bool, bool>(x.Number, Pos01Page.N(x.CashDue, "0.00"), Pos01Page.N(x.CardDue, "0.00"), Pos01Page.N(x.PaidAmount, "0.00"), Pos01Page.N(x.CashChange, "0.00"), x.Method, x.Paid, x.Review, !x.Paid && x.PaidAmount > 0.00m, x.CashDue != x.CardDue);
  }
  internal bool IsSettlementGridInRowOne(Grid x)
  {
   return Grid.GetRow(x) == 1;
  }
  internal bool IsSettlementViewInRowZero(View x)
  {
   return Grid.GetRow(x) == 0;
  }
  internal bool IsSettlementViewInRowTwo(View x)
  {
   return Grid.GetRow(x) == 2;
  }
  internal bool IsSettlementGridInColumnZero(Grid x)
  {
   return Grid.GetColumn(x) == 0;
  }
  internal bool IsSettlementPanelInColumnZero(Grid x)
  {
   return Grid.GetColumn(x) == 0;
  }
  internal void DoNothingOnScale()
  {
  }
  /// <summary>
  /// Only Pin is excluded, so Cash passes.
  /// </summary>
  internal bool IsNotPinTenderForScale(TenderKind x)
  {
   return x != TenderKind.Pin;
  }
  internal Task<JalreraPaymentResponse?> RejectScaleFixturePayment(decimal a, CancellationToken b, JalreraPaymentDialog c)
  {
  throw new InvalidOperationException("No terminal allowed in scale fixture");
  }
  internal bool AlwaysFalseForScale()
  {
   return false;
  }
  internal Task<bool> RejectScaleFixtureEwic(CancellationToken a, EwicPaymentDialog b)
  {
  throw new InvalidOperationException("No eWIC authorization allowed in scale fixture");
  }
  internal Task CompleteScaleImmediately()
  {
   return Task.CompletedTask;
  }
  internal bool IsNotWeightInput(PosSerialInput x)
  {
   return x.Role != PosSerialRole.Weight;
  }
  internal void DoNothingOnTender()
  {
  }
  internal bool IsNotPinTender(TenderKind kind)
  {
   return kind != TenderKind.Pin;
  }
  internal Task<JalreraPaymentResponse?> RejectTerminalPayment(decimal a, CancellationToken b, JalreraPaymentDialog c)
  {
  throw new InvalidOperationException("No terminal allowed");
  }
  internal bool AlwaysFalse()
  {
   return false;
  }
  internal Task<bool> RejectEwicAuthorization(CancellationToken a, EwicPaymentDialog b)
  {
  throw new InvalidOperationException("No eWIC authorization allowed");
  }
  internal Task CompleteTenderImmediately()
  {
   return Task.CompletedTask;
  }
  /// <summary>
  /// Throws so that any attempt to connect during inquiry construction surfaces at once.
  /// </summary>
  internal Task<(JalreraTerminalClient Client, JalreraTerminalSettings Settings)> RejectInquiryConnection(IProgress<string> a, CancellationToken b)
  {
  throw new InvalidOperationException("Inquiry constructor must never connect");
  }
  internal Task<EwicBalanceView> RejectInquiryBenefits(JalreraEwicBalance a, JalreraTerminalSettings b)
  {
  throw new InvalidOperationException("Inquiry constructor must never resolve benefits");
  }
  internal bool IsProductImageFolderArgument(string value)
  {
   return value.StartsWith("--product-image-folder=");
  }
  internal void DoNothingOnImages()
  {
  }
  /// <summary>
  /// Copies only the identity fields. Borrador 1 makes the marker fail every IsNotDraft filter, so
  /// it is left out of those totals and counts.
  /// </summary>
  internal DetailLine CreateVoidMarker(DetailLine x)
  {
   return new DetailLine
   {
    LineId = x.LineId,
    Noline = x.Noline,
    Id = x.Id,
    Barcode = x.Barcode,
    Descrip = "** VOID **",
    Borrador = 1,
    Nosaver = 1
   };
  }
  internal bool IsNotPinTenderForVoid(TenderKind x)
  {
   return x != TenderKind.Pin;
  }
  internal void DoNothingOnVoid()
  {
  }
 }
 /// <summary>
 /// Counters are incremented by handlers attached during the cart dismissal routine. Each
 /// CountSecond method bumps the same counter as its first counterpart, so the totals combine both
 /// passes.
 /// </summary>
 private sealed class CartDismissalFixtureScope
 {
  public string? stage;
  public List<string>? checks;
  public int selects;
  public int voids;
  public int prices;
  public int quantities;
  public int outsideClicks;
  public Pos01Page? page;
  /// <summary>
  /// Stage is set before the test, so after a failure it names the check that failed. Only passing
  /// checks are appended, and checks must already be assigned.
  /// </summary>
  internal void Check(bool condition, string text)
  {
   stage = text;
   if (!condition)
   {
    throw new InvalidOperationException("Cart dismissal fixture failed.");
   }
   checks!.Add(text);
  }
  internal void CountSelect()
  {
   selects++;
  }
  internal void CountVoid()
  {
   voids++;
  }
  internal void CountPrice()
  {
   prices++;
  }
  internal void CountQuantity()
  {
   quantities++;
  }
  internal void CountSecondSelect()
  {
   selects++;
  }
  internal void CountSecondVoid()
  {
   voids++;
  }
  internal void CountSecondPrice()
  {
   prices++;
  }
  internal void CountSecondQuantity()
  {
   quantities++;
  }
  internal void CountOutsideClick(object sender, EventArgs e)
  {
   outsideClicks++;
  }
  /// <summary>
  /// Both page and the outside view's handler must exist. A null Handler makes the PlatformView
  /// access throw, and a platform view that is not a DependencyObject is passed as null.
  /// </summary>
  internal void DismissFromOutside(ref ww context)
  {
   page!.DismissCartRowsOutside(context.native, Pos01Page.gzl(context.outside, 0.5, ref context), ((Microsoft.Maui.IElementHandler)((VisualElement)context.outside).Handler).PlatformView as Microsoft.UI.Xaml.DependencyObject);
  }
  internal void DismissFromView(View view, ref ww context)
  {
   page!.DismissCartRowsOutside(context.native, Pos01Page.gzl(view, 0.5, ref context), ((Microsoft.Maui.IElementHandler)((VisualElement)view).Handler).PlatformView as Microsoft.UI.Xaml.DependencyObject);
  }
 }
 private sealed class GuestActionScope
 {
  public (string Label, int Guest) action;
  /// <summary>
  /// Matches a button whose semantic description equals the action label, such as "Guest 2".
  /// </summary>
  internal bool MatchesAction(Button x)
  {
   return SemanticProperties.GetDescription(x) == action.Item1;
  }
 }
 private sealed class LayoutFixtureScope
 {
  public string? folder;
  public string? failedCheck;
  public List<string>? checks;
  public string? stage;
  public List<object>? screenMeasurements;
  public JsonSerializerOptions? json;
  public List<object>? measurements;
  /// <summary>
  /// Unlike the cart scope, this Check leaves stage alone and records the failing text in
  /// failedCheck. The thrown message is that same text.
  /// </summary>
  internal void Check(bool condition, string text)
  {
   if (!condition)
   {
    failedCheck = text;
    throw new InvalidOperationException(text);
   }
   checks!.Add(text);
  }
  /// <summary>
  /// Overwrites progress.txt in folder on each call, so the file holds only the latest stage.
  /// folder must be set first.
  /// </summary>
  internal async Task ReportProgressAsync(string value)
  {
   stage = value;
   await File.WriteAllTextAsync(System.IO.Path.Combine(folder!, "progress.txt"), value);
  }
 }
 private sealed class LayoutSizeScope
 {
  public string? sizeName;
  public LayoutFixtureScope? fixture;
 }
 private sealed partial class SyntheticRowsScope
 {
  public int count;
  public DateTimeOffset authorization;
  public Pos01Page? page;
  public SaleSnapshot? snapshot;
  public LayoutSizeScope? sizeScope;
  /// <summary>
  /// Every line gets a fresh LineId and unit quantities and prices. Only the line whose index
  /// equals count receives the authorization time, and all others get null.
  /// </summary>
  internal DetailLine CreateSyntheticLine(int i)
  {
   checked
   {
    return new DetailLine
    {
     LineId = Guid.NewGuid(),
     Noline = i,
     Nparent = i,
     Id = i,
     Barcode = "SYNTH" + i,
     Descrip = "SYNTHETIC ROW " + i,
     Cant = decimal.One,
     Qty = decimal.One,
     Totitem = 1,
     Price = decimal.One,
     Vprice = decimal.One,
     Priceext = decimal.One,
     Nosaver = 1,
     AgeAuthorizedAt = ((i != count) ? null : new DateTimeOffset?(authorization))
    };
   }
  }
 }
}
