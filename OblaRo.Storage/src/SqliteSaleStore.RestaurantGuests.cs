using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;
namespace OblaRo.Storage;
public sealed partial class SqliteSaleStore:IAccountPaymentJournal,ICatalogItemJournal,ICommercialCloseoutOutbox,ICommercialRegisterJournal,ISaleArchiveStore,ISaleStore,ISuspendedSaleStore,IRegisterJournalReader,ICompletedSaleReader,ISaleAuditReader,ISaleFinalizationReader,INamedOrderStore,ILocalCashOutStore,ILocalReceiptReturnStore,IPracticeRegisterStore,ICommercialDeferredCloses,ICommercialDeferredDetails,ICommercialSaleJournal,ICommercialDeferredReceipts,IEwicHistoryReader,IKioskDailyOrderNumbers,INamedKitchenOrderStore,ILegacyNamedOrderStore,IOriginalSuspensionStore,IPaidOutJournal,ICommercialPaymentCorrectionStore,ICommercialReceiptReader,IReceiptDocumentStore,ICommercialRecoveryJournal,IRestaurantSaleStore,IRestaurantGuestPaymentStore,IRestaurantGuestSelectionStore,IRestaurantSplitStore,ICommercialSaleOutbox
{
 /// <summary>
 /// Rejects a combine unless each member's separate quote adds up exactly to the combined quote, so
 /// merging checks can never move a cent of total, gratuity or tax.
 /// </summary>
 private static void RequireGuestCancelTotals(IReadOnlyList<SaleSnapshot> members,SaleSnapshot combined)
 {
  var quotes=members.Select(m=>DualPricing.Quote(m,m.Header.ValueFeeC)).ToArray();
  var combinedQuote=DualPricing.Quote(combined,combined.Header.ValueFeeC);
  // Rounding happens per check, so per-guest cash and credit totals can sum to something other
  // than the combined total; any such difference aborts the combine.
  if(!Same(combinedQuote.Cash,quotes.Select(q=>q.Cash))||!Same(combinedQuote.Credit,quotes.Select(q=>q.Credit)))throw new InvalidOperationException("Combining these Guests would change rounded totals. Keep the separate checks.");
  // Runs twice, once on cash lines and once on credit lines, because each basis is quoted and
  // rounded separately.
  foreach(var basis in new[]{false,true})
  {
   var unpaid=basis?combinedQuote.CreditLines:combinedQuote.CashLines;
   var parts=quotes.Select(q=>basis?q.CreditLines:q.CashLines).ToArray();
   // Gratuity is recomputed on each basis from only the unpaid lines, for the combined check and
   // for each member.
   var combinedFee=RestaurantGratuity.Quote(combined,Pos01Calculator.UnpaidTotals(unpaid));
   var fees=members.Select((m,index)=>RestaurantGratuity.Quote(m,Pos01Calculator.UnpaidTotals(parts[index]))).ToArray();
   if(fees.Sum(f=>f.Amount)!=combinedFee.Amount)throw new InvalidOperationException("Combining these Guests would change the gratuity. Keep the separate checks.");
   // Checks the five tax slots in Pos01TaxAmounts one by one.
   for(int tax=0;tax<5;tax++)
   {
    // Three conditions: line taxes must sum the same, gratuity taxes must sum the same, and the
    // members' line-plus-gratuity tax must equal the combined sum rounded to two places.
    if(parts.Sum(p=>p.Sum(l=>l.Pos01TaxAmounts[tax]))!=unpaid.Sum(l=>l.Pos01TaxAmounts[tax])||fees.Sum(f=>f.Taxes[tax])!=combinedFee.Taxes[tax]||parts.Select((p,index)=>p.Sum(l=>l.Pos01TaxAmounts[tax])+fees[index].Taxes[tax]).Sum()!=Pos01Calculator.Numeric(unpaid.Sum(l=>l.Pos01TaxAmounts[tax])+combinedFee.Taxes[tax],2))throw new InvalidOperationException("Combining these Guests would change a rounded tax amount. Keep the separate checks.");
   }
  }
 }
 /// <summary>
 /// Normalizes the name when writing the metadata event, while the stored header names come from
 /// WithName.
 /// </summary>
 public SaleSnapshot RenameRestaurantGuest(SaleSnapshot previous,int guest,string name){RestaurantRules.RequireEditable(previous);if(previous.Header.Restaurant is null)throw new InvalidOperationException("Choose a restaurant check before naming a Guest.");var names=RestaurantGuestNaming.WithName(previous,guest,name);return ChangeRestaurantMetadata(previous,"restaurant-guest-name",JsonSerializer.Serialize(new{guest,name=RestaurantGuestNaming.Normalize(name)}),(_,_)=>previous with{Header=previous.Header with{RestaurantGuestNames=names}});}
 /// <summary>
 /// Host is guest 0, so the allowed range is 0 to 99; null means no guest was chosen and is logged
 /// as "first".
 /// </summary>
 // The Guest split below comes from an earlier model (restaurant_guest rows, SaleHeader.GuestCheckNames/
 // GuestCheckDetails, SaleLine) that this store does not hold; it is kept and not built. The
 // split below uses RestaurantGuestPayments.Partition and the group model of CancelRestaurantGuestChecks.
#if LEGACY_GUEST_CHECKS
 public SaleSnapshot SplitRestaurantGuestChecks(SaleSnapshot previous,int? selectedGuest){if(selectedGuest.HasValue&&(selectedGuest.Value<0||selectedGuest.Value>99))throw new ArgumentException("Choose Host or a Guest from 1 to 99.");return ChangeRestaurantMetadata(previous,"restaurant-guest-checks",selectedGuest?.ToString(CultureInfo.InvariantCulture)??"first",(db,tx)=>{var originSale=previous.Header.GuestPaymentGroup?.SaleId??previous.Header.SaleId;using var gq=Command(db,tx,"SELECT guest,details FROM restaurant_guest WHERE guest_sale_id=$sale AND station=$station ORDER BY guest",("$sale",originSale.ToString()),("$station",previous.Header.Station));var guestDetails=new Dictionary<int,RestaurantGuestPayment>();using(var gr=gq.ExecuteReader())while(gr.Read())guestDetails.Add(gr.GetInt32(0),JsonSerializer.Deserialize<RestaurantGuestPayment>(gr.GetString(1))??throw new System.IO.InvalidDataException("The Guest check is unavailable."));return previous with{Header=previous.Header with{GuestCheckNames=RestaurantGuestNaming.UnpaidGuests(previous),GuestCheckDetails=guestDetails,Acknowledgement=null},Lines=Array.Empty<SaleLine>()};});}
#else
 public SaleSnapshot SplitRestaurantGuestChecks(SaleSnapshot previous,int? selectedGuest)
 {
  if(selectedGuest.HasValue&&(selectedGuest.Value<0||selectedGuest.Value>99))throw new ArgumentException("Choose Host or a Guest from 1 to 99.");
  // Each Guest gets a saved check of its own; the chosen one (the first Guest when none is
  // chosen) stays open in this sale. The request logged under "restaurant-guest-checks" and the
  // group's origin fields are what CancelRestaurantGuestChecks reads to put the check back.
  return ChangeRestaurantMetadata(previous,"restaurant-guest-checks",selectedGuest?.ToString(CultureInfo.InvariantCulture)??"first",(db,tx)=>
  {
   var parts=RestaurantGuestPayments.Partition(previous);
   var chosen=selectedGuest is {} guest?parts.SingleOrDefault(x=>x.Guest==guest)??throw new ArgumentException("This Guest has no products on the check."):parts[0];
   var header=previous.Header;var kitchen=header.RestaurantKitchenOrigin;var now=DateTimeOffset.UtcNow;
   var ids=parts.ToDictionary(x=>x.Guest,_=>Guid.NewGuid());
   var group=new RestaurantGuestPaymentGroup(Guid.NewGuid(),(header.Order?.Id??header.SaleId).ToString(),
    kitchen?.OrderNumber??header.Order?.Reference??header.SaleId.ToString("N")[..8],header.Restaurant!.CheckName,
    kitchen?.CreatedAt??header.Order?.CreatedAt??header.CreatedAt,parts.Select(x=>ids[x.Guest]).ToArray(),chosen.Guest);
   RestaurantGuestPaymentGroups.Validate(group);
   // A saved original order leaves the open lists while its Guests are separate; Completed keeps
   // it readable for the merge back, which reopens it.
   if(header.Order is {} original&&Execute(db,tx,"UPDATE named_order SET state='Completed',owner_sale_id=NULL WHERE order_id=$id AND station=$station AND version=$version AND state='Editing'",
    ("$id",original.Id.ToString()),("$station",header.Station),("$version",original.Version))!=1)throw new SaleConflictException("The saved check changed. Reload it before splitting its Guests.");
   SaleSnapshot? current=null;
   foreach(var part in parts)
   {
    var id=ids[part.Guest];var chosenPart=part.Guest==chosen.Guest;
    var member=part.Sale with{Header=part.Sale.Header with{SaleId=chosenPart?header.SaleId:Guid.NewGuid(),
     Order=new NamedOrderLink(id,RestaurantRules.InternalOrderName(id),now,1),GuestPaymentGroup=group with{Guest=part.Guest}}};
    PersistOrder(db,tx,member,NamedOrderRules.Summary(member,now),chosenPart?"Editing":"Saved",chosenPart?header.SaleId:null,created:true);
    if(chosenPart)current=member;
   }
   return current!;
  });
 }
#endif
 private static RestaurantTable ListRestaurantTablesInTransaction(SqliteConnection db,SqliteTransaction tx,int station,string tableId){using var command=Command(db,tx,"SELECT area_id,name,seats FROM restaurant_table WHERE station=$station AND table_id=$id",("$station",station),("$id",tableId));using var reader=command.ExecuteReader();if(!reader.Read())throw new SaleConflictException("This table changed. Reopen the table list.");return new RestaurantTable(tableId,reader.GetString(0),reader.GetString(1),reader.GetInt32(2));}
 /// <summary>
 /// Returns an empty list for a sale outside any guest payment group, without opening the database.
 /// </summary>
 public IReadOnlyList<RestaurantGuestPaymentCheck> ListRestaurantGuestChecks(SaleSnapshot current){var group=current.Header.GuestPaymentGroup;if(group is null)return Array.Empty<RestaurantGuestPaymentCheck>();RestaurantGuestPaymentGroups.Validate(group);using var db=Open();using var tx=db.BeginTransaction();using var command=Command(db,tx,"SELECT state,payload FROM named_order WHERE station=$station\n  AND json_extract(payload,'$.Header.GuestPaymentGroup.Id')=$group",("$station",current.Header.Station),("$group",group.Id.ToString()));using var reader=command.ExecuteReader();var checks=new List<RestaurantGuestPaymentCheck>();while(reader.Read()){var state=reader.GetString(0);var snapshot=JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(1))??throw new System.IO.InvalidDataException("The Guest check is unavailable.");var order=snapshot.Header.Order??throw new System.IO.InvalidDataException("The Guest check identity changed.");var currentGroup=snapshot.Header.GuestPaymentGroup;if(currentGroup is null||!RestaurantGuestPaymentGroups.SameOrigin(group,currentGroup))throw new System.IO.InvalidDataException("The Guest check identity changed.");var isCurrent=current.Header.Order?.Id==order.Id;var effective=isCurrent?current:snapshot;bool paid=state=="Completed"&&effective.Header.Status is "CashSettled" or "TenderSettled" or "Paid";bool selectable=!paid&&!isCurrent&&state=="Saved"&&effective.Header.Status=="Open";var status=paid?"Paid":isCurrent?"Current":state=="Saved"?"Unpaid":state=="Cancelled"?"Closed":"In use";
 // Amounts due are clamped at zero, so an overpaid check never shows a negative balance.
 checks.Add(new RestaurantGuestPaymentCheck(order,currentGroup.Guest,effective.Header.Restaurant?.CheckName??RestaurantGuestPayments.Caption(currentGroup.Guest),Math.Max(0m,DualPricing.Due(effective,TenderKind.Cash)),Math.Max(0m,DualPricing.Due(effective,TenderKind.Credit)),status,isCurrent,selectable){PaidAmount=paid?Math.Abs(DualPricing.SettlementTotals(effective).Total):0m,GuestName=RestaurantGuestNaming.Name(effective,currentGroup.Guest)});}
 // Members of the group with no stored row still appear, as "Unavailable" entries with guest -1.
 reader.Close();foreach(var missing in group.MemberOrderIds.Except(checks.Select(x=>x.Order.Id)))checks.Add(new RestaurantGuestPaymentCheck(new NamedOrderLink(missing,"",group.OriginCreatedAt,0),-1,"Unavailable check",0,0,"Unavailable",false,false));tx.Commit();
 // Sorting puts guest -1 placeholders last. Other checks are ordered by guest number, with Host
 // (0) first.
 return checks.OrderBy(x=>x.Guest<0?int.MaxValue:x.Guest).ToArray();}
 /// <summary>
 /// A repeated request with the same target and group replays the logged result instead of
 /// switching again.
 /// </summary>
 public NamedOrderResult SelectRestaurantGuestCheck(SaleSnapshot previous,NamedOrderLink target,RestaurantGuestPaymentGroup group){RestaurantGuestPaymentGroups.Validate(group);var payload=JsonSerializer.Serialize(new{target,group});using var db=Open();using var tx=db.BeginTransaction();var replay=ReplayOrder(db,tx,previous,"restaurant-guest-select",payload);if(replay is not null){tx.Commit();return replay;}VerifyOrderSource(db,tx,previous);bool prepared=previous.Header.GuestPaymentGroup is null&&previous.Header.Order is null&&previous.Header.Restaurant is null&&previous.Lines.Count==0;bool continuing=!prepared;if(prepared)NamedOrderRules.RequireSale(previous,continuing,false);else{RestaurantRules.RequireHoldable(previous);RequireOrderOwner(db,tx,previous);var current=previous.Header.GuestPaymentGroup;if(current is null||!RestaurantGuestPaymentGroups.SameOrigin(current,group))throw new SaleConflictException("Choose a Guest from the current payment group.");}
 // The current check is saved with its version raised before the cursor is emptied, so it can be
 // reopened later.
 if(previous.Header.Order?.Id==target.Id)throw new SaleConflictException("This Guest is already selected.");var selected=AvailableOrder(db,tx,previous.Header.Station,target.Id,target.Version);RestaurantRules.RequireHoldable(selected);if(selected.Header.Order!=target||selected.Header.GuestPaymentGroup is not {} selectedGroup||!RestaurantGuestPaymentGroups.SameOrigin(selectedGroup,group))throw new SaleConflictException("The Guest check changed. Refresh the Guest list.");var changed=DateTimeOffset.UtcNow;var emptyAfterSave=previous;if(continuing){var savedBase=previous with{Header=previous.Header with{Order=previous.Header.Order with{Version=checked(previous.Header.Order.Version+1)}}};PersistOrder(db,tx,savedBase,NamedOrderRules.Summary(savedBase,changed),"Saved",null,false);emptyAfterSave=EmptyOrderCursor(db,tx,previous);}var selectedBase=selected with{Header=selected.Header with{SaleId=emptyAfterSave.Header.SaleId,Cashier=previous.Header.Cashier,CreatedAt=emptyAfterSave.Header.CreatedAt,Revision=checked(emptyAfterSave.Header.Revision+1),Order=target with{Version=checked(target.Version+1)}}};var summary=NamedOrderRules.Summary(selectedBase,changed);PersistOrder(db,tx,selectedBase,summary,"Editing",selectedBase.Header.SaleId,false);ApplySnapshot(db,tx,emptyAfterSave,selectedBase);var result=new NamedOrderResult(summary,selectedBase);LogOrder(db,tx,previous,"restaurant-guest-select",payload,result);tx.Commit();return result;}
 /// <summary>
 /// An empty target id skips the store check. Otherwise the id must be 64 hex characters and must
 /// match both the stored target and the station.
 /// </summary>
 private SqliteConnection OpenRestaurantHistory(int station,string targetId){if(station is<1 or>99||targetId is null||targetId.Length is not(0 or 64)||targetId.Any(c=>!Uri.IsHexDigit(c)))throw new ArgumentException("Invalid check history station or connection.");var db=new SqliteConnection(new SqliteConnectionStringBuilder(connectionString){Mode=SqliteOpenMode.ReadOnly}.ToString());try{db.Open();if(targetId.Length>0){using var check=Command(db,null,"SELECT target_id,station FROM commercial_station WHERE id=1");using var reader=check.ExecuteReader();if(!reader.Read()||reader.GetString(0)!=targetId||reader.GetInt32(1)!=station)throw new SaleConflictException("This check journal belongs to a different store or station.");}return db;}catch{db.Dispose();throw;}}
}
